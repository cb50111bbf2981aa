using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

/// <summary>
/// Outcome of the cooling curve analysis of one side; None means no analysis was made.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AnalysisResultCode
{
    None,
    NotAnalysed,
    Success,
    NoSolutionfound,
    AnalysisError,
    NoOilTemperatureModel,
    TooManyDataPointSkipped,
    NotEnoughDataPoints
}
