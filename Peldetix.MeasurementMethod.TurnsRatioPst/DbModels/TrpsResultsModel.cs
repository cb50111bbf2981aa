/*
 * Stores the results document of a turns-ratio PST test: the tap counts and phase configurations
 * the results belong to, and one result per tap pair and phase keyed by TrpsResult.Key.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

public class TrpsResultsModel : MeasurementResultBase, ITurnsRatioResultsModel
{
    public const int ActualDocumentVersion = 1;

    public TrpsResultsModel()
    {
        Kind = MeasurementKind.TurnsRatioPst;
    }

    public int HSideTapCount { get; set; }

    public int XSideTapCount { get; set; }

    public Dictionary<string, TurnsRatioPhaseConfiguration> PhaseConfigurations { get; set; } = new();

    public Dictionary<string, TrpsResult> Results { get; set; } = new();

    public override int GetActualDocumentVersion() => ActualDocumentVersion;
}
