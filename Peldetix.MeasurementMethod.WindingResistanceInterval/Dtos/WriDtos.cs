/*
 * Data transfer types of the winding resistance interval test: the constant names of its view,
 * table and graph, table data carrying the normalized phase info with the stored readings as rows,
 * a settings update, and a live reading that adds its interval number and a running flag to the
 * stored reading fields.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;

internal static class WriConstants
{
    public const string WriView = "WrIntervalView";
    public const string ResultViewTable = "WRI-Table";
    public const string GraphInterval = "WRI-GraphInterval";
    /// <summary>
    /// The report draws only the graphs in this array when its caller passes no graph filter.
    /// </summary>
    public static readonly string[] AllReportGraphs = { GraphInterval };
}

public class WriTableData : TableData
{
    public WriTableData() => Kind = MeasurementKind.WrInterval;

    public PhaseInfo PhaseInfo { get; set; } = new();
    public List<WriResult> Rows { get; set; } = new();
}

public class WriSettingsUpdateDto : MeasurementSettingsUpdate
{
    public WriMethodSettings? Settings { get; set; }
}

/// <summary>
/// A reading sent while the test runs, numbered from 1 in the order stored.
/// </summary>
public class WriMeasurementResultDto : WriResult
{
    public int IntervalNumber { get; set; }
    public bool IsTestRunning { get; set; }
}
