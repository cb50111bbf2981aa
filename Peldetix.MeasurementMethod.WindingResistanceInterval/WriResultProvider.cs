/*
 * Results document, views (one interval graph per measured side and a table), CSV and report of
 * the winding resistance interval test.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Report;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval;

/// <summary>
/// Holds the current results document of the interval test and derives counts, the last time,
/// views, CSV rows and the report from its readings. WriMethod appends readings to ActualResult
/// directly.
/// </summary>
internal class WriResultProvider : TransformerResultProviderBase
{
    private const MeasurementKind OwnMeasurementKind = MeasurementKind.WrInterval;

    public WriResultProvider(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// Starts as an empty document and is replaced when SetResults receives a loaded one.
    /// </summary>
    public WriResultsModel ActualResult { get; private set; } = new();

    public override MeasurementResultBase MeasurementResult => ActualResult;

    public WriMethodModel MeasurementMethod => (WriMethodModel)MeasurementInfo.MeasurementMethod;

    /// <summary>
    /// Resolved from the current settings on every read, so a settings change also changes the
    /// sides shown for readings already stored.
    /// </summary>
    public Transformer.ePPPN Connection => WriHelpers.GetConnection(MeasurementMethod.Settings, TransformerMethodInfo);

    public override void Initialize(MeasurementInfo measurementInfo)
    {
        if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || measurementInfo.MeasurementMethod is not WriMethodModel)
        {
            throw new ParameterException("Wrong measurement method.");
        }

        base.Initialize(measurementInfo);
    }

    public override void SetResults(MeasurementResultBase resultsBase)
    {
        // Only a results document of this kind and type is taken.
        if (resultsBase.Kind != OwnMeasurementKind || resultsBase is not WriResultsModel results)
        {
            throw new ParameterException("Wrong measurement results.");
        }

        ActualResult = results;
        // LastTestTime is only filled when the method has none; with no timestamped readings Max
        // gives null.
        MeasurementMethod.LastTestTime ??= GetLastResultTimestamp();
    }

    protected override WriResultsModel CreateNewResults(Guid resultsGuid)
    {
        var results = new WriResultsModel();
        // The document id is built from the inspection id, the "wri" abbreviation and the guid.
        string documentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, WriHelpers.AbbreviateResultsName, resultsGuid);
        results.InitializeDocumentBaseFields(documentId, DateTimeOffset.Now, resultsGuid);
        results.HSideWindingIndex = TransformerMethodInfo.HSideWindingIndex;
        results.XSideWindingIndex = TransformerMethodInfo.XSideWindingIndex;
        return results;
    }

    /// <summary>
    /// A new run starts with no readings, at the taps and with the phase configuration it is
    /// measured with.
    /// </summary>
    public void StartNewRun(int hSideTapIndex, int xSideTapIndex)
    {
        // The previous run's readings are dropped from the same document, which keeps its id.
        ActualResult.Results.Clear();
        ActualResult.HSideTapIndex = hSideTapIndex;
        ActualResult.XSideTapIndex = xSideTapIndex;
        // The phase configuration combines the set phase with the resolved connection at the start
        // of the run.
        ActualResult.PhaseConfiguration = CreateWindingResistancePhaseConfiguration(MeasurementMethod.Settings.Phase, Connection);
    }

    public override void ClearResults()
    {
        // Only the readings are cleared; tap indexes and phase configuration stay.
        ActualResult.Results.Clear();
    }

    /// <summary>
    /// Counts readings with a timestamp; CreateResult always sets one, so live readings all count.
    /// </summary>
    public override int GetCompletedTestCount() => ActualResult.Results.Count(x => x.Timestamp != null);

    /// <summary>
    /// Null when there are no readings or none has a timestamp.
    /// </summary>
    public override DateTimeOffset? GetLastResultTimestamp() => ActualResult.Results.Max(x => x.Timestamp);

    /// <summary>
    /// Returns the live list, not a copy; the table view and sent views take a copy with ToList.
    /// </summary>
    public IEnumerable<WriResult> EnumerateViewResults() => ActualResult.Results;

    public PhaseInfo GetNormalizedPhaseInfo()
    {
        return (ActualResult.PhaseConfiguration ?? WindingResistanceHelpers.GetEmptyPhaseConfiguration(MeasurementMethod.Settings.Phase)).ToNormalizedPhaseInfo(Transformer);
    }

    /// <summary>
    /// A side is measured when the connection has a connection on that side.
    /// </summary>
    public bool IsHSideMeasured => ConnectionHelpers.GetSideConnection(Connection, true) != ConnectionHelpers.NoSideConnection;

    public bool IsXSideMeasured => ConnectionHelpers.GetSideConnection(Connection, false) != ConnectionHelpers.NoSideConnection;

    /// <summary>
    /// Views come in the order H graph, X graph, table. Their data is built only when Generate
    /// runs, so they show the readings present at that time.
    /// </summary>
    public override ResultViews GetResults()
    {
        var views = new ResultViews();
        if (IsHSideMeasured)
        {
            views.Views.Add(GetGraphView(true));
        }

        if (IsXSideMeasured)
        {
            views.Views.Add(GetGraphView(false));
        }

        var tableView = new ResultView(WriConstants.ResultViewTable, false);
        tableView.Generate = cancellationToken =>
        {
            // Cancellation is checked once, before the table is built.
            cancellationToken.ThrowIfCancellationRequested();
            tableView.TableData = new WriTableData { PhaseInfo = GetNormalizedPhaseInfo(), Rows = EnumerateViewResults().ToList() };
        };
        views.Views.Add(tableView);
        return views;
    }

    private ResultView GetGraphView(bool useHSide)
    {
        var graphView = new ResultView(WriConstants.GraphInterval, true);
        // The graph's windingIndex parameter is the winding index of the selected side.
        graphView.Parameters["windingIndex"] = useHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
        graphView.Generate = cancellationToken => graphView.GraphData = WriGraph.CreateGraphData(this, useHSide, cancellationToken);
        return graphView;
    }

    public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos) => new WriReport(this, windingInfos);

    protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
    {
        // The base part is written first; the readings table follows it.
        base.CsvWriteResults(writer, csvSeparator);

        string unit = FormatHelpers.TemperatureUnit;
        // Column order differs from the array: T1 to T5 are temperature entries 1 to 5, and TExt
        // is entry 0, written after them. Each reading needs at least six temperature entries.
        CsvWriteTableLine(writer, csvSeparator, new[] { "Time [s]", "RH [Ω]", "IH [A]", "RX [Ω]", "IX [A]", "T1 [" + unit + "]", "T2 [" + unit + "]", "T3 [" + unit + "]", "T4 [" + unit + "]", "T5 [" + unit + "]", "TExt [" + unit + "]", "TAvg [" + unit + "]" });
        foreach (var result in EnumerateViewResults())
        {
            CsvWriteTableLine(writer, csvSeparator, new[]
            {
                FormatHelpers.DoubleToString(result.ElapsedSeconds),
                FormatHelpers.DoubleToString(result.HSideResistance),
                FormatHelpers.DoubleToString(result.HSideITest),
                FormatHelpers.DoubleToString(result.XSideResistance),
                FormatHelpers.DoubleToString(result.XSideITest),
                FormatHelpers.TemperatureToString(result.Temperatures[1]),
                FormatHelpers.TemperatureToString(result.Temperatures[2]),
                FormatHelpers.TemperatureToString(result.Temperatures[3]),
                FormatHelpers.TemperatureToString(result.Temperatures[4]),
                FormatHelpers.TemperatureToString(result.Temperatures[5]),
                FormatHelpers.TemperatureToString(result.Temperatures[0]),
                FormatHelpers.TemperatureToString(result.CalculatedTemperature)
            });
        }
    }
}
