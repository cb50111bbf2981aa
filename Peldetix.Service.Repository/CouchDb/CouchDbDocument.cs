/*
 * Any document, read without knowing its model: id and revision, and every other field kept as it
 * is, so writing it back stores the same document (attachments included).
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;

namespace Peldetix.Service.Repository.CouchDb;

public class CouchDbDocument : IRepositoryEntry
{
	[JsonPropertyName("_id")]
	public string Id { get; set; } = string.Empty;

	[JsonPropertyName("_rev")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Revision { get; set; }

	[JsonExtensionData]
	public Dictionary<string, JsonElement> Fields { get; set; } = new();
}
