/*
 * Feeds the base converter the kind of a stored method, read from its Kind property, and the
 * kind-to-converter map it picks concrete types from, held in a settable static dictionary that
 * starts empty.
 */
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;

namespace Peldetix.Measurement.JsonConverters;

/// <summary>
/// Converter that represents a stored MeasurementMethod value as JSON.
/// </summary>
public class JsonMeasurementMethodConverter : JsonKindTypeConverter<MeasurementKind, MeasurementMethodBase>
{
    /// <summary>
    /// Static, so one assignment serves every converter instance, and assigning a new dictionary
    /// replaces the whole map at once.
    /// </summary>
    public static Dictionary<MeasurementKind, TypeConverter<MeasurementMethodBase>> DerivedMeasurementDictionary { get; set; } = new();
    protected override Dictionary<MeasurementKind, TypeConverter<MeasurementMethodBase>> TypeConverterDictionary => DerivedMeasurementDictionary;

    protected override MeasurementKind GetKind(MeasurementMethodBase value) => value.Kind;
}
