/*
 * The file format of a database export: the exported test objects, each with its inspections and
 * every document under them, kept as the raw JSON of the stored documents so an import writes
 * them back unchanged. Version tells the format; an import refuses a newer one than
 * CurrentVersion.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;

namespace Peldetix.Measurement.Factory.Export;

public class DatabaseExport
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;

    public DateTimeOffset Date { get; set; }

    public List<DatabaseTestObject> TestObjects { get; set; } = [];
}

public class DatabaseTestObject
{
    /// <summary>
    /// The stored test-object document.
    /// </summary>
    public JsonElement TestObject { get; set; }

    /// <summary>
    /// The test-object document read as its model; null when the element holds no object.
    /// </summary>
    [JsonIgnore]
    public TestObjectModel? TestObjectModel =>
        TestObject.ValueKind == JsonValueKind.Object
            ? TestObject.Deserialize<TestObjectModel>(ModelSerialization.DefaultJsonSerializerOptions)
            : null;

    public List<DatabaseInspection> Inspections { get; set; } = [];
}

public class DatabaseInspection
{
    /// <summary>
    /// The stored inspection document.
    /// </summary>
    public JsonElement Inspection { get; set; }

    /// <summary>
    /// The result documents under the inspection.
    /// </summary>
    public List<JsonElement> Results { get; set; } = [];

    /// <summary>
    /// The attachment documents under the inspection, with their attachments.
    /// </summary>
    public List<JsonElement> Attachments { get; set; } = [];
}
