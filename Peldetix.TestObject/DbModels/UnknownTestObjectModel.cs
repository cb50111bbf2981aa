/*
 * Stands for a test object of a kind the program does not recognise. System.Text.Json collects
 * every JSON property that matches no member into UnknownProperties and writes them back out on
 * serialization, so the data survives a round trip.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.TestObject.DbModels;

public class UnknownTestObjectModel : TestObjectModel
{
    /// <summary>
    /// Order -90 writes Kind ahead of properties left at the default order of 0.
    /// </summary>
    [JsonPropertyOrder(-90)]
    public string Kind { get; set; } = string.Empty;
    [JsonExtensionData]
    public Dictionary<string, JsonElement> UnknownProperties { get; set; } = new();

    public UnknownTestObjectModel()
    {
    }

    public UnknownTestObjectModel(UnknownTestObjectModel other) : base(other)
    {
        Kind = other.Kind;
        UnknownProperties = new Dictionary<string, JsonElement>(other.UnknownProperties);
    }

    public override TestObjectModel CreateCopy()
    {
        return new UnknownTestObjectModel(this);
    }

    public override int GetActualDocumentVersion()
    {
        return Version;
    }
}
