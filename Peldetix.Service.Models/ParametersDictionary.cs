/*
 * Named values passed between the web client and a measurement (view state, start and print
 * options). Values set in code keep their type; values read from JSON arrive as JsonElement and are
 * converted when they are asked for.
 */
using System.Globalization;
using System.Text.Json;

namespace Peldetix.Service.Models;

public class ParametersDictionary : Dictionary<string, object?>
{
    /// <summary>
    /// The value under the key as T, or defaultValue when the key is missing, null or cannot be
    /// read as T.
    /// </summary>
    public T GetOrDefault<T>(string key, T defaultValue = default!)
    {
        if (!TryGetValue(key, out var value) || value == null)
            return defaultValue;

        if (value is T typedValue)
            return typedValue;

        try
        {
            if (value is JsonElement element)
            {
                if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                    return defaultValue;

                var result = element.Deserialize<T>(ModelSerialization.DefaultJsonSerializerOptions);
                return result ?? defaultValue;
            }

            var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType))
                return (T)Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidCastException or OverflowException or NotSupportedException)
        {
            return defaultValue;
        }

        return defaultValue;
    }
}
