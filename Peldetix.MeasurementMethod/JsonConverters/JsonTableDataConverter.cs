/*
 * Serializes TableData values by kind: GetKind returns each value's Kind, which keys a static,
 * initially empty dictionary of per-kind converters shared by all instances.
 */
using System.Collections.Generic;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.JsonConverters;

public class JsonTableDataConverter
    : JsonKindTypeConverter<MeasurementKind, TableData>
{
    protected override Dictionary<MeasurementKind, TypeConverter<TableData>> TypeConverterDictionary => DerivedMeasurementDictionary;

    protected override MeasurementKind GetKind(TableData value)
    {
        return value.Kind;
    }

    /// <summary>
    /// Replacing this dictionary affects every converter at once, because the property above
    /// rereads it on each access.
    /// </summary>
    public static Dictionary<MeasurementKind, TypeConverter<TableData>> DerivedMeasurementDictionary { get; set; } = new();
}
