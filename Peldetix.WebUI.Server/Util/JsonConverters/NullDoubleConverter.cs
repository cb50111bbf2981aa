/*
 * Keeps non-finite doubles from breaking JSON: Write turns NaN and ±infinity into null. Read
 * accepts null, numeric strings and numbers, so a value written as null comes back as NaN.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.WebUI.Server.Util.JsonConverters;

/// <summary>
/// Writes NaN and infinite doubles as null, which JSON has no number for, and reads null as NaN.
/// </summary>
public class NullDoubleConverter : JsonConverter<double>
{
    /// <summary>
    /// Without this, the serializer would not call Read for a null token when the target is a
    /// non-nullable double.
    /// </summary>
    public override bool HandleNull => true;

    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.Null => double.NaN,
            JsonTokenType.String => ReadString(reader.GetString()),
            _ => reader.GetDouble()
        };
    }

    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
    {
        if (double.IsFinite(value))
            writer.WriteNumberValue(value);
        else
            writer.WriteNullValue();
    }

    /// <summary>
    /// Shared with NullableDoubleConverter; an empty string gives NaN, and "2.5E3" gives 2500
    /// because it is parsed with the invariant culture.
    /// </summary>
    internal static double ReadString(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return double.NaN;

        return double.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }
}
