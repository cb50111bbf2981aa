/*
 * The repository document that holds a measurement's attachments. Each attachment is kept as the
 * repository returns it (content type, digest, and the data when asked for).
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.Service.Models;

public class AttachmentsDocument : IRepositoryEntry
{
    [JsonPropertyName("_id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("_rev")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Revision { get; set; }

    [JsonPropertyName("_attachments")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>? Attachments { get; set; }
}
