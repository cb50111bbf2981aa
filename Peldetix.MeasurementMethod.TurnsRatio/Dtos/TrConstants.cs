/*
 * String names of the TR views, result views and report graphs; AllReportGraphs gathers the two
 * report graph names into one array.
 */
namespace Peldetix.MeasurementMethod.TurnsRatio.Dtos;

internal static class TrConstants
{
    // Views

    public const string TrHSideView = "TrHSideView";
    public const string TrXSideView = "TrXSideView";

    // Result Views

    public const string ResultViewTable = "TR-Table";
    public const string ResultViewVoltageRatioGraph = "TR-VoltageRatioGraph";
    public const string ResultViewErrorGraph = "TR-ErrorGraph";

    // Report graphs

    public const string GraphVoltageRatioAbsolute = "TR-GraphVoltageRatioAbsolute";
    public const string GraphVoltageRatioRelative = "TR-GraphVoltageRatioRelative";

    /// <summary>
    /// Built from the two graph constants, so renaming either one carries over to this list.
    /// </summary>
    public static readonly string[] AllReportGraphs = new[] { GraphVoltageRatioAbsolute, GraphVoltageRatioRelative };
}
