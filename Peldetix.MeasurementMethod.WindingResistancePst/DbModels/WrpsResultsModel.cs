/*
 * Stored results document: one side result per measured winding pair, keyed by WrpsResultKey.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistancePst.DbModels
{
    /// <summary>
    /// Both dictionaries use the key WrpsResultKey.CreateKey gives for a winding pair: SideResults
    /// holds that pair's readings, AllPhaseConfigurations its phase layout.
    /// </summary>
    public class WrpsResultsModel : MeasurementResultBase
    {
        public const int ActualDocumentVersion = 1;

        public WrpsResultsModel()
        {
            Kind = MeasurementKind.WrpsResistance;
        }

        /// <summary>
        /// Tap counts default to 1 and are overwritten with the transformer's counts when the
        /// result provider creates a new document.
        /// </summary>
        public int HSideTapCount { get; set; } = 1;
        public int XSideTapCount { get; set; } = 1;
        public Dictionary<string, WrResultsSide> SideResults { get; set; } = new();
        public Dictionary<string, List<WindingResistancePhaseConfiguration>> AllPhaseConfigurations { get; set; } = new();

        public override int GetActualDocumentVersion() => ActualDocumentVersion;
    }
}
