/*
 * Converter for a base type whose derived types are told apart by a "kind" property. Reading looks
 * the kind up in TypeConverterDictionary and reads the whole object as that type; a kind that is
 * missing from the dictionary goes to UnknownTypeConverter, or fails when there is none. Writing
 * uses the converter of the value's own kind, so the derived properties are written too.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.Common.Json;

public abstract class JsonKindTypeConverter<TKind, TBase> : JsonConverter<TBase>
    where TKind : struct, Enum
{
    private const string KindPropertyName = "kind";

    protected abstract Dictionary<TKind, TypeConverter<TBase>> TypeConverterDictionary { get; }

    protected abstract TKind GetKind(TBase value);

    protected virtual TypeConverter<TBase>? UnknownTypeConverter => null;

    public override bool CanConvert(Type typeToConvert)
    {
        // Only the base type itself: the derived types are read and written by the default
        // converters, which keeps the type converters from calling back into this one.
        return typeToConvert == typeof(TBase);
    }

    public override TBase? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return default;

        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException($"Expected an object for '{typeof(TBase).Name}'.");

        // The copy of the reader looks ahead for the kind; the original then reads the whole
        // object as the chosen type.
        var kindReader = reader;
        var kindText = FindKind(ref kindReader, options);
        var typeConverter = GetTypeConverter(kindText, options);

        return typeConverter.Read(ref reader, options);
    }

    public override void Write(Utf8JsonWriter writer, TBase value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        var kind = GetKind(value);
        var typeConverter = TypeConverterDictionary.TryGetValue(kind, out var converter)
            ? converter
            : UnknownTypeConverter;

        if (typeConverter == null || !typeConverter.ConcreteType.IsInstanceOfType(value))
        {
            // The value's own type still holds all its data.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
            return;
        }

        typeConverter.Write(writer, value, options);
    }

    private static string? FindKind(ref Utf8JsonReader reader, JsonSerializerOptions options)
    {
        var depth = reader.CurrentDepth;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == depth)
                break;

            if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != depth + 1)
                continue;

            var isKind = string.Equals(reader.GetString(), KindPropertyName,
                options.PropertyNameCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

            reader.Read();

            if (isKind)
            {
                return reader.TokenType switch
                {
                    JsonTokenType.String => reader.GetString(),
                    JsonTokenType.Number => reader.GetInt32().ToString(),
                    _ => null
                };
            }

            reader.Skip();
        }

        return null;
    }

    private TypeConverter<TBase> GetTypeConverter(string? kindText, JsonSerializerOptions options)
    {
        if (kindText != null
            && Enum.TryParse<TKind>(kindText, true, out var kind)
            && TypeConverterDictionary.TryGetValue(kind, out var typeConverter))
        {
            return typeConverter;
        }

        return UnknownTypeConverter
               ?? throw new JsonException($"Unknown kind '{kindText}' for '{typeof(TBase).Name}'.");
    }
}
