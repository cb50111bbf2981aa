/*
 * Stored results document of a winding resistance test: one side result per side and side
 * connection, and the phase configurations of every connection alternative.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistance.DbModels
{
    public class WrResultsModelV3 : MeasurementResultBase
    {
        public const int ActualDocumentVersion = 3;

        public WrResultsModelV3()
        {
            Kind = MeasurementKind.WindingResistance;
        }

        public int HSideTapCount { get; set; } = 1;
        public int XSideTapCount { get; set; } = 1;
        public int HSideWindingIndex { get; set; }
        public int XSideWindingIndex { get; set; }

        public Dictionary<string, WrResultsSide> SideResults { get; set; } = new();

        public Dictionary<string, List<WindingResistancePhaseConfiguration>> AllPhaseConfigurations { get; set; } = new();

        public override int GetActualDocumentVersion() => ActualDocumentVersion;
    }
}
