/*
 * Names of the demagnetization view, its table and graph result views, and its graph type;
 * AllReportGraphs lists the report graphs used when no filter is given.
 */
namespace Peldetix.MeasurementMethod.Demagnetization.Dtos
{
    internal static class DemagConstants
    {
        public const string DemagView = "DemagnetizationView";
        public const string ResultViewTable = "DM-Table";
        public const string ResultViewGraph = "DM-Graph";
        public const string GraphDemagnetization = "DM-GraphDemagnetization";

        public static readonly string[] AllReportGraphs = new string[] { GraphDemagnetization };
    }
}
