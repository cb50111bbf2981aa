/*
 * Holds the string identifiers for the TRPS views, result views and report graphs, so view and
 * report code share one spelling of each name.
 */
namespace Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;

internal static class TrpsConstants
{
    // Views

    public const string TrpsHSideView = "TrpsHSideView";
    public const string TrpsXSideView = "TrpsXSideView";

    // Result Views

    public const string ResultViewTable = "TRPS-Table";
    public const string ResultViewVoltageRatioGraph = "TRPS-VoltageRatioGraph";
    public const string ResultViewErrorGraph = "TRPS-ErrorGraph";

    // Report graphs

    public const string GraphVoltageRatioAbsolute = "TRPS-GraphVoltageRatioAbsolute";
    public const string GraphVoltageRatioRelative = "TRPS-GraphVoltageRatioRelative";

    /// <summary>
    /// Groups both report graph identifiers, absolute first and relative second.
    /// </summary>
    public static readonly string[] AllReportGraphs = new[] { GraphVoltageRatioAbsolute, GraphVoltageRatioRelative };
}
