/*
 * The JSON form of the stored models: camelCase names (the repository queries select on
 * "serialNumber", "testObject.kind" and the like) and enums written by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.Service.Models;

public static class ModelSerialization
{
    public static JsonSerializerOptions DefaultJsonSerializerOptions { get; } = CreateDefaultJsonSerializerOptions();

    private static JsonSerializerOptions CreateDefaultJsonSerializerOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
