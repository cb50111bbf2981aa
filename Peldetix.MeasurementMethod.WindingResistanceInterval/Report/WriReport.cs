/*
 * Builds the report model of a winding resistance interval measurement from the result provider.
 * The method settings and the normalized phase info fill the header fields. Each stored reading of
 * the provider becomes one row of formatted strings, in stored order, so the report shows the
 * readings currently held. One interval graph is added per side that the resolved connection
 * measures, and only when that graph is requested and there is at least one row.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval.Report;

/// <summary>
/// Report model for one winding resistance interval measurement; values are preformatted strings.
/// </summary>
public class ReportWriMeasurement : ReportMeasurement
{
    public override string Kind { get; } = MeasurementKind.WrInterval.ToString();
    public override string MethodShortName { get; } = "WRI";
    public string Phase { get; set; } = string.Empty;
    public string Connection { get; set; } = string.Empty;
    public string HSideCurrent { get; set; } = string.Empty;
    public string XSideCurrent { get; set; } = string.Empty;
    public string Interval { get; set; } = string.Empty;
    public List<ReportWriResult> Results { get; set; } = new();
    public List<Graph> Graphs { get; set; } = new();
}

public class ReportWriResult
{
    public DateTimeOffset? Timestamp { get; set; }
    public string ElapsedSeconds { get; set; } = string.Empty;
    public string HSideResistance { get; set; } = string.Empty;
    public string XSideResistance { get; set; } = string.Empty;
    public string AverageTemperature { get; set; } = string.Empty;
}

internal class WriReport : MeasurementReportBase
{
    private readonly WriResultProvider _resultProvider;

    public WriReport(WriResultProvider resultProvider, ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
    {
        // The base constructor also gets the provider; this field keeps the concrete type for the
        // interval-specific members used below.
        _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
    }

    public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs, ParametersDictionary? parameters)
    {
        // A null filter selects all report graphs. An empty list selects none, so no graph is
        // drawn.
        List<string> activeGraphs = new(onlyGraphs ?? WriConstants.AllReportGraphs);
        var settings = _resultProvider.MeasurementMethod.Settings;
        // Comes from the phase configuration stored at the start of the last run, or from an empty
        // configuration of the set phase when none was stored.
        var phaseInfo = _resultProvider.GetNormalizedPhaseInfo();

        ReportWriMeasurement reportMeasurement = new()
        {
            Phase = phaseInfo.Phase,
            Connection = $"{phaseInfo.HSideConnection} / {phaseInfo.XSideConnection}",
            HSideCurrent = FormatHelpers.DoubleToString(settings.HSideCurrent),
            XSideCurrent = FormatHelpers.DoubleToString(settings.XSideCurrent),
            Interval = $"{settings.MeasurementCount} x {settings.MeasurementInterval} s"
        };
        FillBaseReportMeasurement(reportMeasurement);

        foreach (var result in _resultProvider.EnumerateViewResults())
        {
            reportMeasurement.Results.Add(new ReportWriResult
            {
                Timestamp = result.Timestamp,
                ElapsedSeconds = FormatHelpers.DoubleToString(result.ElapsedSeconds),
                HSideResistance = FormatHelpers.DoubleToString(result.HSideResistance),
                XSideResistance = FormatHelpers.DoubleToString(result.XSideResistance),
                AverageTemperature = FormatHelpers.TemperatureToString(result.CalculatedTemperature)
            });
        }

        // A two-sided connection gives two graphs, H side first. The true argument selects the H
        // side.
        if (activeGraphs.Contains(WriConstants.GraphInterval) && reportMeasurement.Results.Count > 0)
        {
            if (_resultProvider.IsHSideMeasured)
            {
                reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(WriGraph.CreateGraphData(_resultProvider, true)));
            }

            if (_resultProvider.IsXSideMeasured)
            {
                reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(WriGraph.CreateGraphData(_resultProvider, false)));
            }
        }

        return reportMeasurement;
    }
}
