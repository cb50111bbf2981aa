/*
 * Reads and writes values of a base type as one concrete derived type. JsonKindTypeConverter keeps
 * one of these per kind and hands the reading or writing over to it.
 */
using System.Text.Json;

namespace Peldetix.Common.Json;

public class TypeConverter<TBase>
{
    public TypeConverter(Type concreteType)
    {
        if (!typeof(TBase).IsAssignableFrom(concreteType))
            throw new ArgumentException($"Type '{concreteType}' is not a '{typeof(TBase)}'.", nameof(concreteType));

        ConcreteType = concreteType;
    }

    public Type ConcreteType { get; }

    public TBase? Read(ref Utf8JsonReader reader, JsonSerializerOptions options)
    {
        return (TBase?)JsonSerializer.Deserialize(ref reader, ConcreteType, options);
    }

    public void Write(Utf8JsonWriter writer, TBase value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, ConcreteType, options);
    }
}
