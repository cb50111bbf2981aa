/*
 * Stores the results document of a heat run test: the interval results, the test parameters they
 * were measured with, the temperatures at timer start and the last cooling curve analysis.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

public class HrtResultsModel : MeasurementResultBase
{
    public const int ActualDocumentVersion = 1;

    public HrtResultsModel()
    {
        Kind = MeasurementKind.HeatRunTest;
    }

    public HrtResultsTestParameters TestParameters { get; set; } = new();

    public double[] TemperaturesAtTimerStart { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();

    public List<HrtResult> Results { get; set; } = new();

    public HrtResultAnalysis? AnalysisResult { get; set; }

    public override int GetActualDocumentVersion() => ActualDocumentVersion;
}

/// <summary>
/// Connection, phase and taps the stored results were measured with.
/// </summary>
public class HrtResultsTestParameters
{
    public Connection? Connection { get; set; }
    public WindingResistancePhaseConfiguration? PhaseConfiguration { get; set; }
    public int? HSideTapIndex { get; set; }
    public int? XSideTapIndex { get; set; }
}
