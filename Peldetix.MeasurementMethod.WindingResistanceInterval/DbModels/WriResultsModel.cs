/*
 * Stored results document of a winding resistance interval test.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;

public class WriResultsModel : MeasurementResultBase
{
    public const int ActualDocumentVersion = 1;

    public WriResultsModel()
    {
        Kind = MeasurementKind.WrInterval;
    }

    public int HSideWindingIndex { get; set; }
    public int XSideWindingIndex { get; set; }
    /// <summary>
    /// Both tap indexes stay null until StartNewRun records the taps of a run.
    /// </summary>
    public int? HSideTapIndex { get; set; }
    public int? XSideTapIndex { get; set; }
    public WindingResistancePhaseConfiguration? PhaseConfiguration { get; set; }
    /// <summary>
    /// Readings in stored order. A live reading's IntervalNumber is the count before it was added,
    /// plus one.
    /// </summary>
    public List<WriResult> Results { get; set; } = new();

    public override int GetActualDocumentVersion() => ActualDocumentVersion;
}
