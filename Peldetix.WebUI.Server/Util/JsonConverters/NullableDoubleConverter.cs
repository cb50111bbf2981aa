using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.WebUI.Server.Util.JsonConverters;

/// <summary>
/// Writes null, NaN and infinite values of a double? as null, and reads null as null.
/// </summary>
public class NullableDoubleConverter : JsonConverter<double?>
{
    public override bool HandleNull => true;

    public override double? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.String => NullDoubleConverter.ReadString(reader.GetString()),
            _ => reader.GetDouble()
        };
    }

    public override void Write(Utf8JsonWriter writer, double? value, JsonSerializerOptions options)
    {
        if (value.HasValue && double.IsFinite(value.Value))
            writer.WriteNumberValue(value.Value);
        else
            writer.WriteNullValue();
    }
}
