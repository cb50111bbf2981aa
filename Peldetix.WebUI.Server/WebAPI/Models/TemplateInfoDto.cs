/*
 * Shapes one stored template for its list: id and revision, name, favourite flag, creation time
 * and a short summary of its test object.
 */
using System.Text.Json.Serialization;
using Peldetix.TestObject.DbModels;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    /// <summary>
    /// The fields of a stored template that its list shows.
    /// </summary>
    public class TemplateInfoDto
    {
        /// <summary>
        /// Serialized under the JSON name _id; _rev and created_at below are renamed in the same
        /// way.
        /// </summary>
        [JsonPropertyName("_id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("_rev")]
        public string? Revision { get; set; }

        public string Name { get; set; } = string.Empty;

        public bool? IsFavorite { get; set; }

        [JsonPropertyName("created_at")]
        public DateTimeOffset? CreatedAt { get; set; }

        /// <summary>
        /// Starts as a new, empty summary rather than null.
        /// </summary>
        public TemplateTestObjectInfoDto TestObject { get; set; } = new();
    }

    public class TemplateTestObjectInfoDto
    {
        public TestObjectKind Kind { get; set; }

        public string Configuration { get; set; } = string.Empty;

        public string? Model { get; set; }
    }
}
