/*
 * Pairs a document's id with its raw JSON so export code can sort documents by id.
 */
#nullable disable

using System.Text.Json;

namespace Peldetix.WebUI.Server.Services;

internal record Document(string Id, JsonElement Element);
