/*
 * Holds the string keys for the heat-run view and its report graphs. The result-view graph keys
 * reuse the same strings as the graph keys. AllReportGraphs lists both graph keys and is the
 * default selection for reports and thermal printing.
 */
namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

internal static class HrtConstants
{
    public const string HrtView = nameof(HrtView);
    public const string ResultViewTable = "HRT-Table";
    public const string ResultViewGraph = "HRT-GraphInterval";
    public const string ResultViewGraphAnalysis = "HRT-GraphAnalysis";

    public const string GraphInterval = "HRT-GraphInterval";
    public const string GraphAnalysis = "HRT-GraphAnalysis";

    public static readonly string[] AllReportGraphs =
        new string[]
        {
            GraphAnalysis,
            GraphInterval
        };
}
