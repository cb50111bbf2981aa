/*
 * Holds the hex color strings used by the graph code: single named colors, a set for thermal
 * printing, fixed three-entry sets for phases and highlights, and two palettes. The
 * GetPaletteColor methods pick a palette entry by series index, wrapping around when the index
 * passes the end of the list. GraphBase parses DefaultPalette into its default OxyPlot colors.
 */
using OxyPlot;

namespace Peldetix.Service.Graphs;

public class GraphColors
{
    public const string DefaultColor = "#000000";
    public const string LimitColor = "#FF0000";
    public const string MeasurementColor = "#229954";
    public const string MeasurementColor2 = "#3366ff";

    public const string ThermalPrintBlack = "#000000";
    public const string ThermalPrintGray = "#808080";
    public const string ThermalPrintBlue = "#0000FF";
    public const string ThermalPrintRed = "#FF0000";
    public const string ThermalPrintGreen = "#008000";
    public const string ThermalPrintGreenEx = "#008200";
    public const string ThermalPrintLime = "#00FF00";
    public const string ThermalPrintBrown = "#A52A2A";

    /// <summary>
    /// Same three colors, in the same order, as PhaseColors for phases A, B and C and as the first
    /// three DefaultPalette entries.
    /// </summary>
    public static readonly string[] PhaseBarColors = new[] { "#7f7fff", "#ff7f7f", "#7fff7f" };
    public static readonly string[] HighlightColors = new[] { "#FF4000", "#00FF00", "#0060FF" };

    public static readonly Dictionary<string, string> PhaseColors = new() {
        ["A"] = "#7f7fff",
        ["B"] = "#ff7f7f",
        ["C"] = "#7fff7f"
    };

    /// <summary>
    /// Its eight entries are the same values as the ThermalPrint constants, in a different order.
    /// </summary>
    public static readonly IList<string> ThermalPrintPalette = new List<string>
    {
        "#0000FF",
        "#FF0000",
        "#008000",
        "#000000",
        "#A52A2A",
        "#00FF00",
        "#808080",
        "#008200"
    };

    public static readonly IList<string> DefaultPalette = new List<string>
    {
        "#7f7fff",
        "#ff7f7f",
        "#7fff7f",
        "#3dcdc1",
        "#843953",
        "#bfdad4",
        "#145a6a",
        "#a93713",
        "#add465",
        "#c5089e",
        "#38b5fc",
        "#30408d",
        "#e4b8ec",
        "#652cf6",
        "#fe1d66",
        "#638123",
        "#37b51f",
        "#fa79f5",
        "#ed8220",
        "#7d9690",
        "#a27f27",
        "#ff2a0d",
        "#eac172",
        "#5b430b",
    };

    /// <summary>
    /// Wraps around the 24-entry palette: serie index 25 gives 25 % 24 = 1, which is "#ff7f7f". A
    /// negative index gives a negative remainder and an out-of-range access.
    /// </summary>
    public static string GetPaletteColor(int serieIndex)
    {
        var index = serieIndex % DefaultPalette.Count;
        return DefaultPalette[index];
    }

    /// <summary>
    /// Same wrap-around over the palette passed in; an empty palette fails with a division by zero.
    /// </summary>
    public static string GetPaletteColor(int serieIndex, IList<string> palette)
    {
        var index = serieIndex % palette.Count;
        return palette[index];
    }
}
