/*
 * The JSON form of the stored models: camelCase names (the repository queries select on
 * "serialNumber", "testObject.kind" and the like), enums written by name, and NaN and infinite
 * values (an unknown reading, a tap without voltage) written as "NaN" and "Infinity", as the web
 * API writes them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.Service.Models;

public static class ModelSerialization
{
    public static JsonSerializerOptions DefaultJsonSerializerOptions { get; } = CreateDefaultJsonSerializerOptions();

    private static JsonSerializerOptions CreateDefaultJsonSerializerOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        options.Converters.Add(new JsonStringEnumConverter());
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
