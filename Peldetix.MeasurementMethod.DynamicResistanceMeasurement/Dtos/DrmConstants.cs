/*
 * Holds the string names for the tap changer result views and graphs, plus the fixed list of
 * graphs that go into reports. The ResultView names select a result display, while the Graph names
 * identify single graphs used in the measurement view, the header and the report. AllReportGraphs
 * groups five of the graph names for report output.
 */
namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;

public static class DrmConstants
{
    /// <summary>
    /// The two view names, for resistance and motor, sit apart from the ResultView and Graph
    /// families and carry no DRM- prefix.
    /// </summary>
    public const string DrmDrmView = "DrmDrmView";
    public const string DrmMotorView = "DrmMotorView";
    public const string ResultViewTable = "DRM-Table";
    public const string ResultViewAllTapsGraph = "DRM-AllTapsGraph";
    public const string ResultViewSingleTapGraph = "DRM-SingleTapGraph";
    public const string ResultViewResistanceSingleTapGraph = "DRM-ResistanceSingleTapGraph";
    public const string ResultViewAllSlowTapsGraph = "DRM-AllSlowTapsGraph";
    public const string ResultViewExtendedAllTapsGraph = "DRM-ExtendedAllTapsGraph";
    public const string ResultViewStairsGraph = "DRM-StairsGraph";
    public const string ResultViewMotorGraph = "DRM-MotorGraph";
    public const string ResultViewResistanceGraph = "DRM-ResistanceGraph";

    // Graphs related to selects in measurement view, used mh for header
    public const string GraphMeasurementView = "DRM-GraphMeasurementView";
    public const string GraphSingleTap = "DRM-GraphSingleTap";
    public const string GraphResistanceSingleTap = "DRM-GraphResistanceSingleTap";
    public const string GraphAllTaps = "DRM-GraphAllTaps";
    public const string GraphAllSlowTaps = "DRM-GraphAllSlowTaps";
    public const string GraphExtendedAllTaps = "DRM-GraphExtendedAllTaps";
    public const string GraphStairs = "DRM-GraphStairs";

    // Motor graphs are not selectable, they are fixed in the measurement view, only used in report, dynamic report graph etc
    public const string GraphMotorCurrent = "DRM-GraphMotorCurrent";

    // The graphs measured in dynamic modes, called resistance graphs
    public const string GraphResistance = "DRM-GraphResistance";
    /// <summary>
    /// The array order is the order of the five report graphs. GraphSingleTap,
    /// GraphResistanceSingleTap, GraphExtendedAllTaps and GraphMeasurementView are not in the list,
    /// so they never appear in this report set.
    /// </summary>
    public static readonly string[] AllReportGraphs =
    [
        GraphAllTaps,
        GraphResistance,
        GraphAllSlowTaps,
        GraphMotorCurrent,
        GraphStairs
    ];
}
