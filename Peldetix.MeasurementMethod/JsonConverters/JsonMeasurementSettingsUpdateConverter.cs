/*
 * Serializes MeasurementSettingsUpdate values by kind: GetKind reads each value's Kind, which is
 * the key into one static dictionary of per-kind converters that every instance shares.
 */
using System.Collections.Generic;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.JsonConverters;

public class JsonMeasurementSettingsUpdateConverter
    : JsonKindTypeConverter<MeasurementKind, MeasurementSettingsUpdate>
{
    /// <summary>
    /// Evaluated on every access, so the converter always uses the dictionary currently stored in
    /// the static property.
    /// </summary>
    protected override Dictionary<MeasurementKind, TypeConverter<MeasurementSettingsUpdate>> TypeConverterDictionary => DerivedMeasurementDictionary;

    protected override MeasurementKind GetKind(MeasurementSettingsUpdate value)
    {
        return value.Kind;
    }

    /// <summary>
    /// Starts empty, and its public setter allows the whole dictionary to be swapped. A swap takes
    /// effect for all converter instances at once.
    /// </summary>
    public static Dictionary<MeasurementKind, TypeConverter<MeasurementSettingsUpdate>> DerivedMeasurementDictionary { get; set; } = new();
}
