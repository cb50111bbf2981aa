/*
 * Carries the result of a heat-run analysis for one winding side to callers outside this assembly.
 * The internal constructor copies the three computed values from a side analysis record and sets
 * IsValid only when its result code equals Success. For any other code, Error holds the formatted
 * result code; on success it stays empty.
 */
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;

namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

public class HrtAnalysisResult
{
    public HrtAnalysisResult() { }

    // meanings case result
    // none      -> analysis was not made
    // IsValid   -> analysis was made and succeeded
    // otherwise -> analysis was made, but failed
    public bool IsValid { get; set; }
    public string Error { get; set; } = string.Empty;

    public double? DeltaTemperature { get; set; }
    public double? EstimatedWindingStartTemperature { get; set; }
    public double? WindingThermalTime { get; set; }

    internal HrtAnalysisResult(HrtResultSideAnalysis resultSideAnalysis)
    {
        IsValid = resultSideAnalysis.ResultCode == AnalysisResultCode.Success;
        Error = IsValid ? string.Empty : HrtFormatHelpers.FormatAnalysisResultCode(resultSideAnalysis.ResultCode);
        DeltaTemperature = resultSideAnalysis.DeltaTemperature;
        EstimatedWindingStartTemperature = resultSideAnalysis.EstimatedWindingStartTemperature;
        WindingThermalTime = resultSideAnalysis.WindingThermalTime;
    }
}
