/*
 * Turns stored dynamic resistance results for one tap changer into view DTOs, tables, graphs, CSV
 * sections and thermal printouts. SetResults or CreateNewResults fill ActualResult, and then the
 * stored winding and connection are matched to the current settings, which rebuilds phase
 * configurations and NormalizedPhaseInfos. Results are looked up by phase and by a from/to tap
 * transition, and their recorded samples come from attachments that are fetched on demand. Graph
 * series built from those samples are reduced once and kept in a locked cache keyed by phase,
 * transition and data type. Later calls only shift and scale the cached points.
 */
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement;

internal class DrmResultProvider : TransformerResultProviderBase
{
    private const MeasurementKind OwnMeasurementKind = MeasurementKind.DynamicResistanceMeasurement;

    /// <summary>
    /// Holds unscaled, possibly decimated graph points per GetCacheKey key. Entries stay until
    /// ClearCachedSerie runs, because the key does not depend on the attachment's contents.
    /// </summary>
    private readonly Dictionary<string, IList<GraphPoint>> _drmDataSerieCache = new();
    /// <summary>
    /// Guards every read and write of _drmDataSerieCache, so concurrent view generation builds each
    /// series only once.
    /// </summary>
    private readonly object _lockObject = new();

    public DrmResultProvider(ILogger logger) : base(logger) { }

    /// <summary>
    /// Starts as an empty model, so lookups made before SetResults or CreateNewResults find no
    /// results instead of failing.
    /// </summary>
    public DrmResultsModel ActualResult { get; private set; } = new();
    public List<PhaseInfo> NormalizedPhaseInfos { get; private set; } = new();
    public override bool UseAttachmentDocument { get; } = true;

    /// <summary>
    /// The cast fails for any other method model; Initialize rejects such models before this is
    /// reached.
    /// </summary>
    public DrmMethodModel MeasurementMethod => (DrmMethodModel)MeasurementInfo.MeasurementMethod;
    public override MeasurementResultBase MeasurementResult => ActualResult;
    private DrmMethodSettings Settings => MeasurementMethod.Settings;

    /// <summary>
    /// Checks both the kind and the concrete model type before calling base, so MeasurementMethod's
    /// cast cannot fail after a successful Initialize.
    /// </summary>
    public override void Initialize(MeasurementInfo measurementInfo)
    {
        if (measurementInfo.MeasurementMethod.Kind != MeasurementKind.DynamicResistanceMeasurement
            || measurementInfo.MeasurementMethod is not DrmMethodModel)
        {
            throw new ParameterException("Wrong measurement method.");
        }

        base.Initialize(measurementInfo);
    }

    public override void SetResults(MeasurementResultBase resultsBase)
    {
        if (resultsBase.Kind != MeasurementKind.DynamicResistanceMeasurement || resultsBase is not DrmResultsModel results)
        {
            throw new ParameterException("Wrong measurement results.");
        }

        // Replaces the current results wholesale; the graph cache is not touched here.
        ActualResult = results;
        // An existing LastTestTime is kept. It is only filled from the newest result timestamp
        // when it has no value.
        if (!MeasurementMethod.LastTestTime.HasValue)
        {
            MeasurementMethod.LastTestTime = DrmHelpers.GetLastResultTimestamp(ActualResult);
        }

        // The order matters: UpdateResultsSettings may rebuild PhaseConfigurations, and
        // UpdatePhaseInfos then normalizes whichever configurations are current.
        UpdateResultsSettings();
        UpdatePhaseInfos();
    }

    /// <summary>
    /// Compares the winding index and connection string stored in the results with those derived
    /// from the current settings. On any mismatch, for example after UseXSideTapChanger is toggled
    /// so the winding index changes, the stored phase configurations are regenerated and the old
    /// ones are discarded.
    /// </summary>
    private void UpdateResultsSettings()
    {
        string ppPn = GetConnectionAlternative().ToString();
        int windingIndex = GetWindingIndex();

        if (ActualResult.WindingIndex != windingIndex
            || ActualResult.ConnectionAlternative != ppPn)
        {
            UpdatePhaseConfigurations(ActualResult);
        }
    }

    private void UpdatePhaseInfos()
    {
        NormalizedPhaseInfos = ActualResult.PhaseConfigurations.ToNormalizedWindingResistancePhaseInfos(Transformer);
    }

    /// <summary>
    /// Builds an empty result document whose id is made from the inspection id, the "drm" tag and
    /// the given guid, stamped with the current time. Its winding, connection and phase
    /// configurations come from the current settings.
    /// </summary>
    protected override DrmResultsModel CreateNewResults(Guid resultsGuid)
    {
        var results = new DrmResultsModel();

        DateTimeOffset now = DateTimeOffset.Now;
        var resultsDocumentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, "drm", resultsGuid);

        results.InitializeDocumentBaseFields(resultsDocumentId, now, resultsGuid);

        UpdatePhaseConfigurations(results);

        return results;
    }

    /// <summary>
    /// Writes the winding index, the connection string and fresh phase configurations together, so
    /// UpdateResultsSettings finds them consistent on its next comparison.
    /// </summary>
    private void UpdatePhaseConfigurations(DrmResultsModel results)
    {
        var ppPn = GetConnectionAlternative();
        results.WindingIndex = GetWindingIndex();
        results.ConnectionAlternative = ppPn.ToString();
        results.PhaseConfigurations = CreateWindingResistancePhaseConfigurations(ppPn);
    }

    /// <summary>
    /// Removes all measured transitions and the cached series built from them; phase configurations
    /// and settings-derived fields stay as they are.
    /// </summary>
    public override void ClearResults()
    {
        ActualResult.Results.Clear();
        ClearCachedSerie();
    }

    public void ClearCachedSerie()
    {
        lock (_lockObject)
        {
            _drmDataSerieCache.Clear();
        }
    }

    public override int GetCompletedTestCount() => DrmHelpers.GetCompletedTestCount(ActualResult);
    public override DateTimeOffset? GetLastResultTimestamp() => DrmHelpers.GetLastResultTimestamp(ActualResult);

    /// <summary>
    /// Runs the same settings sync as SetResults, for settings that change while results are
    /// loaded.
    /// </summary>
    public void OnUpdatedSettings()
    {
        UpdateResultsSettings();
        UpdatePhaseInfos();
    }

    public override MeasurementReportBase? GetMeasurementReportCreator(ReportWindingInfo[] windingInfos)
    {
        return new DrmReport(this, windingInfos);
    }

    /// <summary>
    /// The base printing path has no view parameters, so null is passed on to the extended
    /// overload.
    /// </summary>
    public override void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters)
    {
        ThermalPrint(printer, printParameters, null);
    }

    public void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters,
        DrmPrintViewParameters? viewParameters)
    {
        new PrintingThermalDrm(printer, this, printParameters, viewParameters).Print();
    }

    /// <summary>
    /// Falls back to a PhaseInfo built only from the phase name when the phase has no normalized
    /// entry.
    /// </summary>
    public PhaseInfo GetNormalizedPhaseInfo(string phase)
    {
        return NormalizedPhaseInfos.Find(x => x.Phase == phase) ?? new(phase);
    }

    /// <summary>
    /// Get phase configuration for specific phase.
    /// If phase configuration does not exist, create default phase configuration based on the connection alternative.
    /// </summary>
    public WindingResistancePhaseConfiguration GetPhaseConfiguration(string phase)
    {
        // The fallback configuration is only returned and never stored in ActualResult, so every
        // call for a missing phase builds a new one.
        return ActualResult.PhaseConfigurations.Find(x => x.Phase == phase)
            ?? CreateWindingResistancePhaseConfiguration(phase, GetConnectionAlternative());
    }

    /// <summary>
    /// Builds one view DTO per phase. The phase info's two connections are both set to the
    /// connection of the side that carries the tap changer. Each adjacent tap pair then gets an up
    /// result (i to i+1) and a down result (i+1 to i).
    /// </summary>
    internal DrmViewResultsDto CreateViewResults(string phase)
    {
        var viewResults = new DrmViewResultsDto
        {
            Phase = phase,
        };

        var phaseInfo = new PhaseInfo(GetNormalizedPhaseInfo(phase));
        if (Settings.UseXSideTapChanger)
        {
            phaseInfo.HSideConnection = phaseInfo.XSideConnection;
        }
        else
        {
            phaseInfo.XSideConnection = phaseInfo.HSideConnection;
        }

        viewResults.PhaseInfo = phaseInfo;

        // With tapCount 4 this makes three combinations: 0/1, 1/2 and 2/3. With fewer than two
        // taps the list stays empty.
        int tapCount = GetTapCount();
        for (int tapIndex = 0; tapIndex < tapCount - 1; tapIndex++)
        {
            DrmViewTapCombinationResults viewTapCombinationResults = new()
            {
                ResultUp = GetViewResult(phase, tapIndex, tapIndex + 1),
                ResultDown = GetViewResult(phase, tapIndex + 1, tapIndex),
            };

            viewResults.TapCombinationResults.Add(viewTapCombinationResults);
        }

        return viewResults;
    }

    /// <summary>
    /// The winding that carries the tap changer, chosen by UseXSideTapChanger; GetOtherWindingIndex
    /// returns the opposite winding.
    /// </summary>
    public int GetWindingIndex()
    {
        return Settings.UseXSideTapChanger ? TransformerMethodInfo.XSideWindingIndex : TransformerMethodInfo.HSideWindingIndex;
    }

    public int GetOtherWindingIndex()
    {
        return Settings.UseXSideTapChanger ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
    }

    /// <summary>
    /// The connection alternative derived here is stored with the results as a string and used to
    /// build phase configurations. UpdateResultsSettings compares that string to detect changed
    /// settings.
    /// </summary>
    public Transformer.ePPPN GetConnectionAlternative()
    {
        return DrmHelpers.GetConnection(!Settings.UseXSideTapChanger, Settings.UsePhaseNeutralConnection, TransformerMethodInfo.ConnectionAlternatives);
    }

    /// <summary>
    /// The tap count and the tap array both come from the tap changer side. Code that indexes
    /// GetTaps with transition indices relies on these two matching.
    /// </summary>
    public int GetTapCount()
    {
        return Settings.UseXSideTapChanger ? TransformerMethodInfo.XSideTapCount : TransformerMethodInfo.HSideTapCount;
    }

    public TransformerTap[] GetTaps()
    {
        return Settings.UseXSideTapChanger ? TransformerMethodInfo.XSideWinding.Taps : TransformerMethodInfo.HSideWinding.Taps;
    }

    /// <summary>
    /// Only the current drop is copied from a stored result. A transition without a result yields a
    /// view result with just phase and tap indices.
    /// </summary>
    private DrmViewResult GetViewResult(string phase, int fromTapIndex, int toTapIndex)
    {
        DrmViewResult drmResult = new(phase, fromTapIndex, toTapIndex);

        DrmResult? resultData = GetResult(phase, fromTapIndex, toTapIndex);
        if (resultData != null)
        {
            drmResult.DrmCurrentDrop = resultData.SummaryDrm.DrmCurrentDrop;
        }

        return drmResult;
    }

    /// <summary>
    /// Results are stored under DrmResult.CreateKey(phase, from, to), so up and down transitions
    /// between the same taps are separate entries.
    /// </summary>
    internal DrmResult? GetResult(string phase, int fromTapIndex, int toTapIndex)
    {
        string key = DrmResult.CreateKey(phase, fromTapIndex, toTapIndex);
        if (ActualResult.Results.TryGetValue(key, out DrmResult? result))
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// A missing result still gets a graph, built from a null attachment. Otherwise the attachment
    /// is loaded synchronously and the result-based overload is used.
    /// </summary>
    internal DrmGraphResultsDto CreateGraphResults(DrmView view, string phase, int fromTapIndex, int toTapIndex)
    {
        DrmResult? result = GetResult(phase, fromTapIndex, toTapIndex);
        if (result == null)
        {
            return new DrmGraphResultsDto(phase, fromTapIndex, toTapIndex)
            {
                GraphData = DrmGraph.CreateMeasurementGraph(this, view, phase, null)
            };
        }

        DrmAttachment? resultAttachment = GetAttachment(result);
        return CreateGraphResults(view, phase, result, resultAttachment);
    }

    /// <summary>
    /// Summaries are filled only for results that have a timestamp, and only the one that matches
    /// the view: DRM summary for DrmView.Drm, motor summary for DrmView.Motor. Other views get
    /// none. The graph is always built.
    /// </summary>
    internal DrmGraphResultsDto CreateGraphResults(DrmView view, string phase, DrmResult result, DrmAttachment? resultAttachment)
    {
        DrmGraphResultsDto resultsDto = new(phase, result.FromTapIndex, result.ToTapIndex);

        if (result.Timestamp.HasValue)
        {
            if (view == DrmView.Drm)
            {
                resultsDto.SummaryDrm = new SummaryDrm(result.SummaryDrm);
            }

            if (view == DrmView.Motor)
            {
                resultsDto.SummaryMotor = new SummaryMotor(result.SummaryMotor);
            }
        }

        resultsDto.GraphData = DrmGraph.CreateMeasurementGraph(this, view, phase, resultAttachment);

        return resultsDto;
    }

    /// <summary>
    /// Produces keys of the form phase_from_to_type, so each data type of a transition has its own
    /// cache entry.
    /// </summary>
    private static string GetCacheKey(DrmDataType dataType, DrmAttachment attachment)
    {
        return $"{attachment.Phase}_{attachment.FromTapIndex}_{attachment.ToTapIndex}_{dataType}";
    }

    /// <summary>
    /// Picks a decimation tolerance from data type, attachment version and sample count. For
    /// example, DrmFast data of version 2 with 3000 points gets 0.0004, and Resistance data with
    /// 1000 points gets 0.0003. DrmSlow and Motor keep tolerance 0 and are not decimated. A missing
    /// data block yields an empty series and caches nothing.
    /// </summary>
    internal IList<GraphPoint> GetOrCreateCachedSerie(DrmDataType dataType, DrmAttachment attachment,
        float? level100Percent = null, float? startTime = null)
    {
        if (GetDrmDataFromAttachment(dataType, attachment) is not DrmData data)
        {
            return Array.Empty<GraphPoint>();
        }

        double tolerance = 0;
        int pointCount = data.Values.Length;
        if (dataType == DrmDataType.DrmFast)
        {
            if (attachment.Version < 2)
            {
                // NOTE: Old data results had more fine-grained fast data.
                tolerance = pointCount < 2500 ? 0.0003 : 0.0006;
            }
            else
            {
                tolerance = pointCount < 2500 ? 0.0001 : 0.0004;
            }
        }
        else if (dataType == DrmDataType.Resistance)
        {
            tolerance = pointCount < 2500 ? 0.0003 : 0.0008;
        }

        // Without explicit values, the data's own Level100Percent and a zero start time are
        // applied to the cached points.
        return GetOrCreateCachedSerie(GetCacheKey(dataType, attachment), data, tolerance,
            level100Percent ?? data.Level100Percent, startTime ?? 0);
    }

    /// <summary>
    /// Looks up or builds the cached series under the lock, then returns it shifted by startTime
    /// and scaled by level100Percent.
    /// </summary>
    private IList<GraphPoint> GetOrCreateCachedSerie(string key, DrmData data, double decimateTolerance,
        float level100Percent, float startTime)
    {
        // With level 1 and start 0 the cached list itself is returned, so callers must not modify
        // it. Otherwise each point becomes (X + start rounded, Y × level), with a missing Y taken
        // as 0. For example, (0.5, 0.8) with level 200 and start 1 gives (1.5, 160).
        static IList<GraphPoint> UpdatePoints(IList<GraphPoint> points, float level, float start)
        {
            if (level == 1 && start == 0)
            {
                return points;
            }

            return points.Select(point =>
                    new GraphPoint(
                        (point.X + start).RoundDrmDataTime(),
                        (point.Y ?? 0) * level))
                .ToList();
        }

        lock (_lockObject)
        {
            if (_drmDataSerieCache.TryGetValue(key, out IList<GraphPoint>? seriePoints))
            {
                return UpdatePoints(seriePoints, level100Percent, startTime);
            }

            // NOTE: Data values must be cached unmodified to achieve precalculated resolution. Add time offset and multiply with Level100Percent.
            GraphPoint[] points = new GraphPoint[data.Values.Length];
            for (var i = 0; i < data.Values.Length; i++)
            {
                float time = data.GetDrmDataValueTime(i);
                float value = data.Values[i];
                points[i] = new GraphPoint(time, value);
            }

            // A zero tolerance stores every point; any other value stores the result of
            // DrmGraph.Decimate at that tolerance.
            _drmDataSerieCache[key] = decimateTolerance == 0
                ? points.ToList()
                : DrmGraph.Decimate(points, decimateTolerance).ToList();

            return UpdatePoints(_drmDataSerieCache[key], level100Percent, startTime);
        }
    }

    /// <summary>
    /// Lists views in a fixed order: per phase, an all-taps graph and a table; then one single-tap
    /// graph. Resistance graphs are added when resistance is measured, and extended and stairs
    /// graphs when motor current is measured. Only the view shells are built here; the data is
    /// produced later by each Generate delegate.
    /// </summary>
    public override ResultViews GetResults()
    {
        ResultViews views = new();

        foreach (string phase in TransformerMethodInfo.AvailablePhases)
        {
            views.Views.Add(GetAllTapsGraphView("DRM-AllTapsGraph", phase, false));
            views.Views.Add(GetDrmTableView("DRM-Table", phase));
        }

        views.Views.Add(GetDrmSingleTapGraphView("DRM-SingleTapGraph"));

        if (Settings.MeasureResistance)
        {
            foreach (string phase in TransformerMethodInfo.AvailablePhases)
            {
                views.Views.Add(GetResistanceGraphView("DRM-ResistanceGraph", phase));
            }

            views.Views.Add(GetResistanceSingleTapGraphView("DRM-ResistanceSingleTapGraph"));
        }

        if (Settings.TcMeasureMotorCurrent)
        {
            foreach (string phase in TransformerMethodInfo.AvailablePhases)
            {
                views.Views.Add(GetExtendedGraphView("DRM-ExtendedAllTapsGraph", phase));
            }

            views.Views.Add(GetStairsGraphView("DRM-StairsGraph", TransformerMethodInfo.AvailablePhases));
        }

        return views;
    }

    /// <summary>
    /// The parameters are captured when the view is created, but Generate reads ActualResult when
    /// it runs. The table therefore reflects the results present at generation time.
    /// </summary>
    private ResultView GetDrmTableView(string name, string phase)
    {
        var tableView = new ResultView(name, false);

        tableView.Parameters["phase"] = phase;
        tableView.Parameters["windingIndex"] = ActualResult.WindingIndex;
        tableView.Parameters["withMotorData"] = Settings.TcMeasureMotorCurrent;

        // Rows are produced lazily and cancellation is checked between rows. TableData is assigned
        // only after every row is added, so a cancelled run leaves it unset.
        tableView.Generate = cancellationToken =>
        {
            var tableData = new DrmTableDataDto()
            {
                Phase = phase,
                WindingIndex = ActualResult.WindingIndex,
            };

            IEnumerable<DrmTableRow> dataRows = EnumeratePhaseTableResults(phase);
            foreach (DrmTableRow row in dataRows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                tableData.Rows.Add(row);
            }

            tableView.TableData = tableData;
        };

        return tableView;
    }

    /// <summary>
    /// useSlowData is passed on to the graph builder, and GetResults always passes false.
    /// </summary>
    private ResultView GetAllTapsGraphView(string name, string phase, bool useSlowData)
    {
        var graphView = new ResultView(name, true);

        graphView.Parameters["phase"] = phase;
        graphView.Parameters["windingIndex"] = ActualResult.WindingIndex;

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = DrmGraph.CreateAllTapsGraphData(this, phase, useSlowData, cancellationToken);
        };

        return graphView;
    }

    private ResultView GetExtendedGraphView(string name, string phase)
    {
        var graphView = new ResultView(name, true);

        graphView.Parameters["phase"] = phase;
        graphView.Parameters["windingIndex"] = ActualResult.WindingIndex;

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = DrmGraph.CreateExtendedGraphData(this, phase, cancellationToken);
        };

        return graphView;
    }

    private ResultView GetResistanceGraphView(string name, string phase)
    {
        var graphView = new ResultView(name, true);

        graphView.Parameters["phase"] = phase;
        graphView.Parameters["windingIndex"] = ActualResult.WindingIndex;

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = DrmGraph.CreateDrmAndResistanceGraphData(this, phase, cancellationToken);
        };

        return graphView;
    }

    private ResultView GetMotorGraphView(string name, string phase)
    {
        var graphView = new ResultView(name, true);

        graphView.Parameters["phase"] = phase;
        graphView.Parameters["windingIndex"] = ActualResult.WindingIndex;

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = DrmGraph.CreateMotorGraphData(this, phase, cancellationToken);
        };

        return graphView;
    }

    /// <summary>
    /// One graph spans all given phases, so only the winding index is recorded as a parameter.
    /// </summary>
    private ResultView GetStairsGraphView(string name, IEnumerable<string> phases)
    {
        var graphView = new ResultView(name, true);

        graphView.Parameters["windingIndex"] = ActualResult.WindingIndex;

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = DrmGraph.CreateStairsGraphData(this, phases, cancellationToken);
        };

        return graphView;
    }

    private ResultView GetDrmSingleTapGraphView(string name)
    {
        var graphView = new ResultView(name, true);

        graphView.Parameters["windingIndex"] = ActualResult.WindingIndex;

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = DrmGraph.CreateDrmSingleTapsGraphData(this, cancellationToken);
        };

        return graphView;
    }

    private ResultView GetResistanceSingleTapGraphView(string name)
    {
        var graphView = new ResultView(name, true);

        graphView.Parameters["windingIndex"] = ActualResult.WindingIndex;

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = DrmGraph.CreateResistanceSingleTapsGraphData(this, cancellationToken);
        };

        return graphView;
    }

    /// <summary>
    /// Yields rows lazily in GetTapTransitions order, all up transitions first and then all down
    /// ones. With skipEmptyResults, rows without a timestamp are dropped.
    /// </summary>
    public IEnumerable<DrmTableRow> EnumeratePhaseTableResults(string phase,
        bool skipEmptyResults = false, int? fromTapIndex = null, int? toTapIndex = null)
    {
        TransformerTap[] taps = GetTaps();

        foreach (DrmTapTransition tapTransition in GetTapTransitions(fromTapIndex, toTapIndex))
        {
            DrmTableRow row = GetTableRow(phase, taps, tapTransition.FromTapIndex, tapTransition.ToTapIndex);
            if (row.Timestamp.HasValue || !skipEmptyResults)
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// Enumerate all result table rows in phase order per transition. Does not cache graph results.
    /// </summary>
    public IEnumerable<DrmTableRow> EnumerateTableResults(bool skipEmptyResults = false,
        int? fromTapIndex = null, int? toTapIndex = null)
    {
        // Rows are grouped by transition, with one row per available phase in phase order.
        TransformerTap[] taps = GetTaps();

        foreach (DrmTapTransition tapTransition in GetTapTransitions(fromTapIndex, toTapIndex))
        {
            List<DrmTableRow> tableRows = new();

            foreach (string phase in TransformerMethodInfo.AvailablePhases)
            {
                DrmTableRow row = GetTableRow(phase, taps, tapTransition.FromTapIndex, tapTransition.ToTapIndex);
                tableRows.Add(row);
            }

            // A transition is skipped only when no phase has a timestamp. If any phase has one,
            // all phase rows are yielded, including the empty ones.
            if (!tableRows.Any(x => x.Timestamp.HasValue) && skipEmptyResults)
            {
                continue;
            }

            foreach (DrmTableRow row in tableRows)
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// Unlike the table enumerators, this one filters on whether a result exists, so a stored
    /// result without a timestamp is still yielded when skipEmptyResults is set.
    /// </summary>
    public IEnumerable<DrmResult?> EnumeratePhaseResults(bool skipEmptyResults = false,
        int? fromTapIndex = null, int? toTapIndex = null)
    {
        foreach (DrmTapTransition tapTransition in GetTapTransitions(fromTapIndex, toTapIndex))
        {
            foreach (string phase in TransformerMethodInfo.AvailablePhases)
            {
                DrmResult? result = GetResult(phase, tapTransition.FromTapIndex, tapTransition.ToTapIndex);
                if (result != null || !skipEmptyResults)
                {
                    yield return result;
                }
            }
        }
    }

    public IEnumerable<DrmResult?> EnumeratePhaseResults(string phase, bool skipEmptyResults = false,
        int? fromTapIndex = null, int? toTapIndex = null)
    {
        foreach (DrmTapTransition tapTransition in GetTapTransitions(fromTapIndex, toTapIndex))
        {
            DrmResult? result = GetResult(phase, tapTransition.FromTapIndex, tapTransition.ToTapIndex);
            if (result != null || !skipEmptyResults)
            {
                yield return result;
            }
        }
    }

    /// <summary>
    /// Each transition costs one synchronous attachment fetch through GetAttachment, performed as
    /// the sequence is enumerated.
    /// </summary>
    public IEnumerable<DrmAttachment?> EnumerateAttachments(string phase, DrmTapTransition[] tapsTransitions)
    {
        foreach (DrmTapTransition tapTransition in tapsTransitions)
        {
            yield return GetAttachment(phase, tapTransition.FromTapIndex, tapTransition.ToTapIndex);
        }
    }

    /// <summary>
    /// Lists up transitions from the lower to the upper index, then down transitions back again.
    /// With 4 taps and no bounds this gives 0→1, 1→2, 2→3, 3→2, 2→1, 1→0. Bounds 1 and 2 give only
    /// 1→2 and 2→1. When from is not below to, the result is empty.
    /// </summary>
    public DrmTapTransition[] GetTapTransitions(int? fromTapIndex = null, int? toTapIndex = null)
    {
        List<DrmTapTransition> transitions = new();

        int tapCount = GetTapCount();
        int fromTapIndexValue = fromTapIndex ?? 0;
        int toTapIndexValue = toTapIndex ?? tapCount - 1;

        for (int j = fromTapIndexValue; j < toTapIndexValue; j++)
        {
            transitions.Add(new DrmTapTransition(j, j + 1));
        }

        for (int j = toTapIndexValue; j > fromTapIndexValue; j--)
        {
            transitions.Add(new DrmTapTransition(j, j - 1));
        }

        return transitions.ToArray();
    }

    /// <summary>
    /// Indexes the tap array directly, so transition indices must lie within GetTaps. A missing
    /// result gives a row carrying only the phase, the indices and the labels.
    /// </summary>
    private DrmTableRow GetTableRow(string phase, TransformerTap[] transformerTaps,
        int fromTapIndex, int toTapIndex)
    {
        string fromTapLabel = transformerTaps[fromTapIndex].Label;
        string toTapLabel = transformerTaps[toTapIndex].Label;

        var result = GetResult(phase, fromTapIndex, toTapIndex);
        if (result != null)
        {
            return new DrmTableRow(result, fromTapLabel, toTapLabel);
        }

        return new DrmTableRow(phase, fromTapIndex, fromTapLabel, toTapIndex, toTapLabel);
    }

    public DrmAttachment? GetAttachment(string phase, int fromTapIndex, int toTapIndex)
    {
        DrmResult? result = GetResult(phase, fromTapIndex, toTapIndex);
        if (result != null)
        {
            return GetAttachment(result);
        }

        return null;
    }

    /// <summary>
    /// Only results with a timestamp have an attachment. The async lookup runs to completion on the
    /// calling thread through a JoinableTaskFactory built on a new context for every call.
    /// </summary>
    public DrmAttachment? GetAttachment(DrmResult? result)
    {
        if (result is not { Timestamp: not null })
        {
            return null;
        }

        JoinableTaskFactory joinableTaskFactory = new(new JoinableTaskContext());
        return joinableTaskFactory.Run(() => GetAttachmentAsync(result));
    }

    public async Task<DrmAttachment?> GetAttachmentAsync(DrmResult? result)
    {
        if (result is not { Timestamp: not null })
        {
            return null;
        }

        // Attachments are fetched by the result's key.
        var attachment = await GetAttachmentAsync(result.Key).ConfigureAwait(false);
        // Attachments below version 2 get their phase from the result, so GetCacheKey and the
        // graphs use the result's phase for them.
        if (attachment != null && attachment.Version < 2)
        {
            attachment.Phase = result.Phase;
        }

        return attachment;
    }

    public async Task<DrmAttachment?> GetAttachmentAsync(string attachmentName)
    {
        return await MeasurementInfo.AttachmentProvider.GetAttachmentAsync<DrmAttachment>(
            MeasurementInfo.AttachmentsId, attachmentName).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the recording time stored in the summaries, and Resistance uses the fast DRM
    /// recording time. Only when that is null is the attachment loaded and the time read from its
    /// data block. Null is returned when neither exists.
    /// </summary>
    public async Task<double?> GetTotalRecordingTimeAsync(DrmDataType dataType, DrmResult? result)
    {
        if (result is not { Timestamp: not null })
        {
            return null;
        }

        double? totalTime = dataType switch
        {
            DrmDataType.DrmFast => result.SummaryDrm.DrmTotalRecordingTime,
            DrmDataType.DrmSlow => result.SummaryDrm.DrmTotalSlowRecordingTime,
            DrmDataType.Motor => result.SummaryMotor.MotorTotalRecordingTime,
            DrmDataType.Resistance => result.SummaryDrm.DrmTotalRecordingTime,
            _ => null,
        };

        if (totalTime != null)
        {
            return totalTime;
        }

        // NOTE: DRM summary fields added in document version 3, calculate duration from attachment.
        DrmAttachment? attachment = await GetAttachmentAsync(result);

        // A data type outside the four known ones gets null from the switch above. This call then
        // throws ArgumentOutOfRangeException.
        return GetDrmDataFromAttachment(dataType, attachment)?.TotalTime;
    }

    public double? GetTotalRecordingTime(DrmDataType dataType, DrmResult? result)
    {

        if (result is not { Timestamp: not null })
        {
            return null;
        }

        // Blocks the caller until the async lookup, including any attachment fetch, has finished.
        JoinableTaskFactory joinableTaskFactory = new(new JoinableTaskContext());

        return joinableTaskFactory.Run(() => GetTotalRecordingTimeAsync(dataType, result));
    }

    protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteInspectionHeader(writer, csvSeparator);

        CsvWriteHeaderLine(writer, csvSeparator, "Measuring Side", GetWindingIndex().WindingIndexToLongString());
        CsvWriteHeaderLine(writer, csvSeparator, "Connection", Settings.UsePhaseNeutralConnection.ConnectionToString());
        CsvWriteHeaderLine(writer, csvSeparator, "Test Current [A]", Settings.TestCurrent.DoubleToString());
        CsvWriteHeaderLine(writer, csvSeparator, "Dynamic Trigger Level [%]", Settings.DynamicTriggerLevel.PercentToString());
        CsvWriteHeaderLine(writer, csvSeparator, "Dynamic Auto Shortcircuit", Settings.DynamicAutoShortcircuit.BooleanToString());
        CsvWriteHeaderLine(writer, csvSeparator, "Recovery Time [s]", FormatHelpers.NumberToString(Settings.RecoveryTime));
        CsvWriteHeaderLine(writer, csvSeparator, "TC Motor Measurement", Settings.TcMeasureMotorCurrent.BooleanToString());
        CsvWriteHeaderLine(writer, csvSeparator, "TC Motor Frequency", Settings.TcFrequency.TcFrequencyToString());
        CsvWriteHeaderLine(writer, csvSeparator, "Tc Motor Rated Current [A]", Settings.TcCurrentRange.DoubleToString());

        // Each phase's connection is taken from the side that carries the tap changer; a missing
        // connection is written as an empty value.
        foreach (var phaseInfo in NormalizedPhaseInfos)
        {
            string connection = Settings.UseXSideTapChanger
                ? phaseInfo.XSideConnection ?? ""
                : phaseInfo.HSideConnection ?? "";

            CsvWriteHeaderLine(writer, csvSeparator, "Phase " + phaseInfo.Phase, connection);
        }
    }

    /// <summary>
    /// Sections are written in a fixed order: the DRM summary, the motor summary, then the fast,
    /// resistance, slow and motor data tables. The optional ones are omitted by settings.
    /// </summary>
    protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteResults(writer, csvSeparator);

        CsvWriteDrmSummaryTable(writer, csvSeparator);
        CsvWriteMotorSummaryTable(writer, csvSeparator);

        CsvWriteDrmDataTable(writer, csvSeparator);
        CsvWriteResistanceDataTable(writer, csvSeparator);
        CsvWriteDrmSlowDataTable(writer, csvSeparator);
        CsvWriteMotorDataTable(writer, csvSeparator);
    }

    private void CsvWriteDrmSummaryTable(StreamWriter writer, string csvSeparator)
    {
        string[] validationHeader =
        {
            "Phase",
            "Tap From",
            "Tap To",
            "Idrop [%]",
            "Tdrm [ms]",
            "Slope [A/s]",
            "Slope [%/ms]",
            "ITest [A]"
        };

        CsvWriteTableLine(writer, csvSeparator, validationHeader);

        foreach (string phase in TransformerMethodInfo.AvailablePhases)
        {
            // The row enumeration does not skip empty rows, so every transition of every phase
            // gets a line even without a result.
            foreach (DrmTableRow result in EnumeratePhaseTableResults(phase))
            {
                // Tdrm is the total time converted from seconds to milliseconds, so 0.0125 s is
                // written as 12.5.
                List<string?> data = new()
                {
                    result.Phase,
                    result.FromTapLabel,
                    result.ToTapLabel,
                    result.DrmCurrentDrop.PercentToString(),
                    (result.DrmTotalTime * 1000).DoubleToString(),
                    result.DrmSlope.DoubleToString(),
                    result.DrmSlopePercentagePerMs.PercentToString(),
                    result.DrmITest.DoubleToString(),
                };

                CsvWriteTableLine(writer, csvSeparator, data);
            }
        }

        writer.WriteLine();
    }

    private void CsvWriteMotorSummaryTable(StreamWriter writer, string csvSeparator)
    {
        // When motor current is not measured the whole section is left out, including its trailing
        // blank line.
        if (!Settings.TcMeasureMotorCurrent)
        {
            return;
        }

        {
            string[] validationHeader =
            {
                "Phase",
                "Tap From",
                "Tap To",
                "Inrush [A]",
                "Tmotor [s]",
                "MCI [Acyc]",
                "MCI [Asec]",
                "Tdelay [s]"
            };

            CsvWriteTableLine(writer, csvSeparator, validationHeader);
        }

        foreach (string phase in TransformerMethodInfo.AvailablePhases)
        {
            foreach (DrmTableRow result in EnumeratePhaseTableResults(phase))
            {
                List<string?> data = new()
                {
                    result.Phase,
                    result.FromTapLabel,
                    result.ToTapLabel,
                    result.MotorInrushCurrent.DoubleToString(),
                    result.MotorTotalTime.DoubleToString(),
                    result.MotorMciAcycle.DoubleToString(),
                    result.MotorMciAsec.DoubleToString(),
                    result.MotorDrmDelayTime.DoubleToString(),
                };

                CsvWriteTableLine(writer, csvSeparator, data);
            }
        }

        writer.WriteLine();
    }

    private void CsvWriteDrmDataTable(StreamWriter writer, string csvSeparator)
    {
        CsvWriteResultsDataTable(writer, csvSeparator, DrmDataType.DrmFast);
    }

    private void CsvWriteResistanceDataTable(StreamWriter writer, string csvSeparator)
    {
        if (Settings.MeasureResistance == false)
        {
            return;
        }

        CsvWriteResultsDataTable(writer, csvSeparator, DrmDataType.Resistance);
    }

    private void CsvWriteDrmSlowDataTable(StreamWriter writer, string csvSeparator)
    {
        if (Settings.TcMeasureMotorCurrent == false)
        {
            return;
        }

        CsvWriteResultsDataTable(writer, csvSeparator, DrmDataType.DrmSlow);
    }

    private void CsvWriteMotorDataTable(StreamWriter writer, string csvSeparator)
    {
        if (Settings.TcMeasureMotorCurrent == false)
        {
            return;
        }

        CsvWriteResultsDataTable(writer, csvSeparator, DrmDataType.Motor);
    }

    /// <summary>
    /// Writes one block per phase that has data. Each block has a title line, a header with Phase,
    /// Time and one column per transition (for example "1 -&gt; 2 [%]" for taps labelled 1 and 2),
    /// then one line per distinct time. Phases whose table has no rows are skipped entirely.
    /// </summary>
    private void CsvWriteResultsDataTable(StreamWriter writer, string csvSeparator, DrmDataType dataType)
    {
        DrmTapTransition[] tapsTransitions = GetTapTransitions();
        TransformerTap[] taps = GetTaps();

        string unit = dataType switch
        {
            DrmDataType.Motor => "[A]",
            DrmDataType.Resistance => "[Ω]",
            _ => "[%]",
        };

        string name = dataType switch
        {
            DrmDataType.DrmFast => "DRM Data",
            DrmDataType.DrmSlow => "DRM Extended",
            DrmDataType.Motor => "Motor",
            DrmDataType.Resistance => "Resistance",
            _ => string.Empty,
        };

        List<string> header = ["Phase", "Time [s]"];
        header.AddRange(tapsTransitions.Select(tapTransition =>
            $"{taps[tapTransition.FromTapIndex].Label} -> {taps[tapTransition.ToTapIndex].Label} {unit}"));

        // Only motor values are multiplied by their transition's Level100Percent before they are
        // written; the other types are written as stored.
        bool applyPercentage100Factor = dataType == DrmDataType.Motor;

        foreach (string phase in TransformerMethodInfo.AvailablePhases)
        {
            DrmDataTable dataTable = GetDrmDataTable(phase, tapsTransitions, dataType);

            if (dataTable.Rows.Count <= 0)
            {
                continue;
            }

            // The title line is joined with the separator directly. For fast and slow DRM data it
            // also carries each transition's Level100Percent, in transition order.
            List<string?> properties = new() { name + ": Phase " + phase };

            if (dataType == DrmDataType.DrmFast || dataType == DrmDataType.DrmSlow)
            {
                properties.Add(string.Empty);
                properties.Add("Current 100% [A]");
                properties.Add(string.Empty);
                foreach (var level100Percent in dataTable.Level100Percents)
                {
                    properties.Add(level100Percent.FloatToString());
                }
            }

            writer.WriteLine(string.Join(csvSeparator, properties));

            CsvWriteTableLine(writer, csvSeparator, header);

            // The dictionary keeps no order, so rows are sorted by their numeric time before
            // writing.
            IEnumerable<DrmResultProvider.Row> rows = dataTable.Rows.Select(x => x.Value).OrderBy(x => x.Time);
            foreach (DrmResultProvider.Row row in rows)
            {
                List<string?> data = new() { phase, row.FormattedTime };

                for (int i = 0; i < dataTable.TransitionCount; i++)
                {
                    var value = row.Values[i];
                    // A transition with no sample at this time leaves an empty cell.
                    data.Add(value == null
                        ? string.Empty
                        : ((applyPercentage100Factor ? value * dataTable.Level100Percents[i] : value).FloatToString()));
                }

                CsvWriteTableLine(writer, csvSeparator, data);
            }

            writer.WriteLine();
        }
    }

    /// <summary>
    /// Merges every transition's samples into shared rows keyed by formatted time. Samples whose
    /// times format to the same string share a row, and within one transition a later sample
    /// overwrites an earlier one. Transitions without data keep a Level100Percent of 0 and no
    /// values.
    /// </summary>
    private DrmDataTable GetDrmDataTable(string phase, DrmTapTransition[] tapsTransitions, DrmDataType dataType)
    {
        DrmDataTable dataTable = new(tapsTransitions.Length);

        for (int i = 0; i < tapsTransitions.Length; i++)
        {
            DrmTapTransition tapTransition = tapsTransitions[i];
            // Fetches each transition's attachment synchronously, once per phase and data type.
            DrmAttachment? dataAttachment = GetAttachment(phase, tapTransition.FromTapIndex, tapTransition.ToTapIndex);
            DrmData? dataSerie = GetDrmDataFromAttachment(dataType, dataAttachment);
            if (dataSerie == null)
            {
                continue;
            }

            dataTable.Level100Percents[i] = dataSerie.Level100Percent;
            for (int j = 0; j < dataSerie.Values.Length; j++)
            {
                float time = dataSerie.GetDrmDataValueTime(j);
                float value = dataSerie.Values[j];
                dataTable.GetRow(time).Values[i] = value;
            }
        }

        return dataTable;
    }

    /// <summary>
    /// A null attachment gives null for any known type, but an unknown type throws even then.
    /// </summary>
    private static DrmData? GetDrmDataFromAttachment(DrmDataType dataType, DrmAttachment? attachment)
    {
        return dataType switch
        {
            DrmDataType.DrmFast => attachment?.Drm,
            DrmDataType.DrmSlow => attachment?.DrmSlow,
            DrmDataType.Motor => attachment?.Motor,
            DrmDataType.Resistance => attachment?.Resistance,
            _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, "Invalid data type."),
        };
    }

    /// <summary>
    /// Holds one row per formatted time plus one Level100Percent slot per transition. Slot i
    /// corresponds to tapsTransitions[i] in GetDrmDataTable.
    /// </summary>
    private class DrmDataTable
    {
        public Dictionary<string, Row> Rows { get; } = new Dictionary<string, Row>();

        public DrmDataTable(int transitionCount)
        {
            Level100Percents = new float[transitionCount];
            TransitionCount = transitionCount;
        }

        public int TransitionCount { get; }
        public float[] Level100Percents { get; }

        /// <summary>
        /// Rows are keyed by the FloatToString form of the time, so it decides which samples share
        /// a row.
        /// </summary>
        public Row GetRow(float time)
        {
            string timeString = time.FloatToString();
            if (Rows.TryGetValue(timeString, out Row? row))
            {
                return row;
            }

            Row newRow = new(timeString, time, TransitionCount);
            Rows[timeString] = newRow;
            return newRow;
        }
    }

    /// <summary>
    /// Values has one slot per transition, and a slot stays null when that transition has no sample
    /// at this time.
    /// </summary>
    private class Row
    {
        public Row(string formattedTime, float time, int transitionCount)
        {
            Time = time;
            FormattedTime = formattedTime;
            Values = new float?[transitionCount];
        }

        public string FormattedTime { get; }
        public float Time { get; }
        public float?[] Values { get; }
    }
}
