/*
 * Results document of a short-circuit impedance test: the tap counts and phase configurations
 * the results belong to, and one result per tap pair and phase keyed by SciResult.Key.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;

public class SciResultsModel : MeasurementResultBase
{
    public const int ActualDocumentVersion = 1;

    public SciResultsModel()
    {
        Kind = MeasurementKind.SciShortCircuitImpedance;
    }

    public int HSideTapCount { get; set; }

    public int XSideTapCount { get; set; }

    public Dictionary<string, TurnsRatioPhaseConfiguration> PhaseConfigurations { get; set; } = new();

    public Dictionary<string, SciResult> Results { get; set; } = new();

    public override int GetActualDocumentVersion() => ActualDocumentVersion;
}
