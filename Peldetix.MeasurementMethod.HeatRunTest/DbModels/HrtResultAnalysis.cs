/*
 * Result of the cooling curve analysis: a copy of the analysis settings it was made with and the
 * fit of each measured side (null for a side that was off).
 */
namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

public class HrtResultAnalysis
{
    public HrtResultAnalysis() { }

    public HrtResultAnalysis(HrtAnalysisSettings analysisSettings)
    {
        AnalysisSettings = new HrtAnalysisSettings(analysisSettings);
    }

    public HrtAnalysisSettings AnalysisSettings { get; set; } = new();
    public HrtResultSideAnalysis? HSideAnalysisResult { get; set; }
    public HrtResultSideAnalysis? XSideAnalysisResult { get; set; }
}

/// <summary>
/// Fit of one side: the winding-minus-oil difference at 0 s, the estimated winding temperature at
/// 0 s, the thermal time constant in seconds and the curve parameters.
/// </summary>
public class HrtResultSideAnalysis
{
    public AnalysisResultCode ResultCode { get; set; }
    public double? DeltaTemperature { get; set; }
    public double? EstimatedWindingStartTemperature { get; set; }
    public double? WindingThermalTime { get; set; }
    public double[]? CurveParameters { get; set; }
}
