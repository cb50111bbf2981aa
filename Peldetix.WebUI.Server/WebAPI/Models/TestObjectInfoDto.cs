/*
 * Shapes one stored test object for its list: id and revision, kind, name, configuration, optional
 * serial number and model, and modification time.
 */
using System.Text.Json.Serialization;
using Peldetix.TestObject.DbModels;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    /// <summary>
    /// The fields of a stored test object that its list shows.
    /// </summary>
    public class TestObjectInfoDto
    {
        /// <summary>
        /// Serialized under the JSON name _id; _rev and modified_at below are renamed in the same
        /// way.
        /// </summary>
        [JsonPropertyName("_id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("_rev")]
        public string? Revision { get; set; }

        public TestObjectKind Kind { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Configuration { get; set; } = string.Empty;

        public string? SerialNumber { get; set; }

        public string? Model { get; set; }

        [JsonPropertyName("modified_at")]
        public DateTimeOffset? ModifiedAt { get; set; }
    }
}
