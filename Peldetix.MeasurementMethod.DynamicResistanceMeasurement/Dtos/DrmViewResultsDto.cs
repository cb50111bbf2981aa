/*
 * Messages to the measurement view: the current drop of every transition of one phase, the live
 * result of a transition and the graph of the selected transition with its summary.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;

public class DrmViewResultsDto
{
    public string Phase { get; set; } = string.Empty;

    public PhaseInfo PhaseInfo { get; set; } = new();

    /// <summary>
    /// One entry per pair of adjacent taps, lowest first.
    /// </summary>
    public List<DrmViewTapCombinationResults> TapCombinationResults { get; set; } = new();
}

public class DrmViewTapCombinationResults
{
    public DrmViewResult ResultUp { get; set; } = new();

    public DrmViewResult ResultDown { get; set; } = new();
}

public class DrmViewResult
{
    public DrmViewResult() { }

    public DrmViewResult(string phase, int fromTapIndex, int toTapIndex)
    {
        Phase = phase;
        FromTapIndex = fromTapIndex;
        ToTapIndex = toTapIndex;
    }

    public string Phase { get; set; } = string.Empty;
    public int FromTapIndex { get; set; }
    public int ToTapIndex { get; set; }
    public double? DrmCurrentDrop { get; set; }
}

public class DrmMeasurementResultDto : DrmViewResult
{
    public DrmMeasurementResultDto() { }

    public DrmMeasurementResultDto(string phase, int fromTapIndex, int toTapIndex) : base(phase, fromTapIndex, toTapIndex) { }

    /// <summary>
    /// Marks the transition being measured now.
    /// </summary>
    public bool IsTestRunning { get; set; }
}

public class DrmGraphResultsDto
{
    public DrmGraphResultsDto() { }

    public DrmGraphResultsDto(string phase, int fromTapIndex, int toTapIndex)
    {
        Phase = phase;
        FromTapIndex = fromTapIndex;
        ToTapIndex = toTapIndex;
    }

    public string Phase { get; set; } = string.Empty;
    public int FromTapIndex { get; set; }
    public int ToTapIndex { get; set; }
    public SummaryDrm? SummaryDrm { get; set; }
    public SummaryMotor? SummaryMotor { get; set; }
    public GraphData GraphData { get; set; } = new();
}
