using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.JsonConverters;

/// <summary>
/// Converter that represents a MeasurementResult value as JSON.
/// </summary>
public class JsonMeasurementResultConverter : JsonKindTypeConverter<MeasurementKind, MeasurementResultBase>
{
    /// <summary>
    /// We have to convert results and inspections in an array of sequence, so that the UI gets the test sequence 
    /// </summary>
    public static Dictionary<MeasurementKind, TypeConverter<MeasurementResultBase>> DerivedMeasurementDictionary { get; set; } = new();
    protected override Dictionary<MeasurementKind, TypeConverter<MeasurementResultBase>> TypeConverterDictionary => DerivedMeasurementDictionary;

    protected override MeasurementKind GetKind(MeasurementResultBase value) => value.Kind;
}
