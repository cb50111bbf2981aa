/*
 * Stores the results document of a dynamic resistance measurement: the winding with the tap
 * changer, the connection alternative and phase configurations the results were measured with, and
 * one result per phase and tap transition keyed by DrmResult.Key. The recorded curves are kept
 * apart as attachments.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class DrmResultsModel : MeasurementResultBase
{
    public const int ActualDocumentVersion = 3;

    public DrmResultsModel()
    {
        Kind = MeasurementKind.DynamicResistanceMeasurement;
    }

    public int WindingIndex { get; set; }

    public string ConnectionAlternative { get; set; } = string.Empty;

    public List<WindingResistancePhaseConfiguration> PhaseConfigurations { get; set; } = new();

    public Dictionary<string, DrmResult> Results { get; set; } = new();

    public override int GetActualDocumentVersion() => ActualDocumentVersion;
}
