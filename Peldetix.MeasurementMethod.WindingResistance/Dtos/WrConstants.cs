/*
 * Names shared by the winding resistance views, the report and the thermal print: view
 * identifiers, two report graph types, and an array holding both graphs.
 */
namespace Peldetix.MeasurementMethod.WindingResistance.Dtos
{
    internal static class WrConstants
    {
        public const string WrView = "WindingResistanceView";
        public const string HSideView = "WindingResistanceHSideView";
        public const string XSideView = "WindingResistanceXSideView";

        public const string GraphMeasured = "WR-MeasuredGraph";
        public const string GraphCorrected = "WR-CorrectedGraph";

        public static readonly string[] AllReportGraphs = { GraphMeasured, GraphCorrected };
    }
}
