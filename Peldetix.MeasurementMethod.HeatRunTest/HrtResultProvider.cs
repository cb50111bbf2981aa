/*
 * Turns stored heat-run test measurements into analysis, on-screen views, reports, thermal prints
 * and CSV exports for one transformer inspection. Initialize binds the provider to a measurement
 * and configures the two resistance-to-temperature converters; SetResults or CreateNewResults then
 * supplies the result document that every other member reads through ActualResult. Raw interval
 * results are expanded lazily by EnumerateViewResults into rows carrying oil and winding
 * temperatures, and the same row sequence feeds the analyzer, the table and graph views, and the
 * CSV table. Settings changes flow back through OnSettingsChanged, which refreshes test
 * parameters, converters and a stale analysis.
 */
#nullable enable
using System.Text;
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.Dtos;

namespace Peldetix.MeasurementMethod.HeatRunTest;

/// <summary>
/// Result provider for the heat-run measurement kind; it must be initialized with a matching method
/// model before any member that reads Settings or TransformerMethodInfo is used.
/// </summary>
internal class HrtResultProvider : TransformerResultProviderBase
{
    /// <summary>
    /// Guard value checked by both Initialize and SetResults so that only heat-run methods and
    /// heat-run result documents are accepted.
    /// </summary>
    private const MeasurementKind OwnMeasurementKind = MeasurementKind.HeatRunTest;

    /// <summary>
    /// Fits the heating curve; created once per provider and reused for every analysis run.
    /// </summary>
    private readonly HrtAnalyzer _analyzer;

    /// <summary>
    /// Result document every view, export and analysis works on; an empty model until SetResults
    /// replaces it or a new document is created.
    /// </summary>
    public HrtResultsModel ActualResult { get; private set; } = new();

    /// <inheritdoc />
    public ResistanceToTemperatureConverter HSideResistanceToTemperatureConverter { get; } = new();

    /// <inheritdoc />
    public ResistanceToTemperatureConverter XSideResistanceToTemperatureConverter { get; } = new();

    /// <summary>
    /// The analyzer logs through the same logger as the base provider.
    /// </summary>
    public HrtResultProvider(ILogger logger) : base(logger)
    {
        _analyzer = new HrtAnalyzer(logger);
    }

    /// <summary>
    /// Cast is safe only after Initialize, which rejects any method model that is not a heat-run
    /// model.
    /// </summary>
    public HrtMethodModel MeasurementMethod => (HrtMethodModel)base.MeasurementInfo.MeasurementMethod;

    /// <summary>
    /// Settings are read live from the method model on each access, so callers see edits
    /// immediately without any copying.
    /// </summary>
    private HrtMethodSettings Settings => MeasurementMethod.Settings;

    #region IResultProvider

    public override MeasurementResultBase MeasurementResult => ActualResult;

    /// <summary>
    /// Both the kind and the runtime type must match; checking only one would let a mismatched pair
    /// through and break the casts in MeasurementMethod.
    /// </summary>
    public override void Initialize(MeasurementInfo measurementInfo)
    {
        if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || measurementInfo.MeasurementMethod is not HrtMethodModel)
            throw new ParameterException($"Wrong measurement method.");

        base.Initialize(measurementInfo);

        // Runs after base initialization because the converters read winding coefficients and
        // reference values that only become available once the measurement info is bound.
        UpdateConverters();
    }

    /// <summary>
    /// Each side's converter gets that winding's temperature coefficient plus the shared reference
    /// temperature and the side's own reference resistance; must run again whenever any of these
    /// inputs changes, otherwise winding temperatures are computed from old parameters.
    /// </summary>
    private void UpdateConverters()
    {
        HSideResistanceToTemperatureConverter.SetConversionParameters(TransformerMethodInfo.HSideWinding.TemperatureCoefficient,
            Settings.AnalysisSettings.ReferenceTemperature, Settings.AnalysisSettings.HSideReferenceResistance);
        XSideResistanceToTemperatureConverter.SetConversionParameters(TransformerMethodInfo.XSideWinding.TemperatureCoefficient,
            Settings.AnalysisSettings.ReferenceTemperature, Settings.AnalysisSettings.XSideReferenceResistance);
    }

    /// <summary>
    /// Adopts a stored result document, fills in fields missing from it, and makes sure the
    /// attached analysis matches the current analysis settings.
    /// </summary>
    public override void SetResults(MeasurementResultBase resultsBase)
    {
        if (resultsBase.Kind != OwnMeasurementKind || resultsBase is not HrtResultsModel results)
            throw new ParameterException($"Wrong measurement results.");

        ActualResult = results;

        HrtMethodModel measurementMethod = MeasurementMethod;
        // Only fills the last test time when the method has none, so an existing value is never
        // overwritten by the document's timestamp.
        measurementMethod.LastTestTime ??= HrtHelpers.GetLastResultTimestamp(ActualResult);

        HrtResultsTestParameters testParameters = ActualResult.TestParameters;
        // Documents saved without a connection get a copy of the current connection setting so
        // later header and comparison code has a value to read.
        testParameters.Connection ??= new Connection(Settings.Connection);

        if (ActualResult.AnalysisResult == null)
        {
            // No stored analysis: one is computed now, though AnalyzeResults leaves it null if the
            // document has no result rows.
            AnalyzeResults();
        }
        else
        {
            // Check if analysis result is compatible with new settings.
            if (!ActualResult.AnalysisResult.AnalysisSettings.AreSame(Settings.AnalysisSettings))
            {
                // The stored analysis was made with different analysis settings, so it is dropped
                // and recomputed rather than shown with mismatched parameters.
                ClearAnalysisResult();
                AnalyzeResults();
            }
        }
    }

    /// <summary>
    /// Builds an empty document whose id combines the inspection id, the "hrt" tag and the given
    /// GUID, stamped with the current local time.
    /// </summary>
    protected override HrtResultsModel CreateNewResults(Guid resultsGuid)
    {
        HrtResultsModel result = new();
        DateTimeOffset timestamp = DateTimeOffset.Now;
        string id = ResultProviderBase.CreateResultsDocumentId(MeasurementInfo.Inspection.Id, "hrt", resultsGuid);
        result.InitializeDocumentBaseFields(id, timestamp, resultsGuid);

        // New documents take phase and connection from current settings and start with no tap
        // indices.
        UpdateResultTestParameters(result);

        return result;
    }

    public override int GetCompletedTestCount() => HrtHelpers.GetCompletedTestCount(ActualResult);

    public override DateTimeOffset? GetLastResultTimestamp() => HrtHelpers.GetLastResultTimestamp(ActualResult);

    /// <summary>
    /// Order matters: test parameters are refreshed from settings (taps reset to null) before the
    /// analysis and all rows are removed.
    /// </summary>
    public override void ClearResults()
    {
        UpdateResultTestParameters(ActualResult);
        ClearAnalysisResult();
        ActualResult.Results.Clear();
    }

    #endregion IResultProvider

    public void ClearAnalysisResult() => ActualResult.AnalysisResult = null;

    /// <returns>
    /// Returns the normalized phase info of the current result.
    /// </returns>
    public PhaseInfo GetNormalizedPhaseInfo() => GetPhaseConfiguration().ToNormalizedPhaseInfo(Transformer);

    /// <summary>
    /// Prefers the configuration stored in the document; falls back to one built from current
    /// settings when the document carries none.
    /// </summary>
    public WindingResistancePhaseConfiguration GetPhaseConfiguration() =>
        ActualResult.TestParameters.PhaseConfiguration
        ?? CreateWindingResistancePhaseConfiguration(Settings.Phase, Settings.Connection.AlternativeValue);

    /// <summary>
    /// Creates a new calculator on every call from the current analysis settings and document, so
    /// it reflects whatever is current at that moment.
    /// </summary>
    public OilTemperatureCalculator GetOilTemperatureCalculator() => new(Settings.AnalysisSettings, ActualResult);

    /// <summary>
    /// Returns a calculator only for the constant and probe oil models and for any value not
    /// listed; the linear, exponential and none models yield null.
    /// </summary>
    public OilTemperatureCalculator? GetMeasuringOilTemperatureCalculator() =>
        Settings.AnalysisSettings.OilTemperatureModel switch
        {
            OilTemperatureModel.None or
                OilTemperatureModel.Linear or
                OilTemperatureModel.Exponential => null,
            OilTemperatureModel.Constant or
                OilTemperatureModel.TemperatureProbe => GetOilTemperatureCalculator(),
            _ => GetOilTemperatureCalculator()
        };

    /// <summary>
    /// Optional pre-expanded rows let a caller that already materialized EnumerateViewResults avoid
    /// a second enumeration; when omitted the rows are built here.
    /// </summary>
    public void AnalyzeResults(List<HrtResultExtended>? extendedResult = null)
    {
        // With no result rows nothing is analyzed and AnalysisResult keeps its previous value,
        // which is null after ClearAnalysisResult.
        if (ActualResult.Results.Count > 0)
        {
            // Only sides switched on in the connection get a side analysis object; the other stays
            // null, and views and exports treat null as no analysis for that side.
            HrtResultAnalysis analysis = new(Settings.AnalysisSettings)
            {
                HSideAnalysisResult = Settings.Connection.IsHSideOn ? new HrtResultSideAnalysis() : null,
                XSideAnalysisResult = Settings.Connection.IsXSideOn ? new HrtResultSideAnalysis() : null
            };

            _analyzer.AnalyzeResults(analysis, extendedResult ?? EnumerateViewResults().ToList());
            // Assigned only after the analyzer finishes, so a throwing analyzer leaves the
            // previous analysis in place.
            ActualResult.AnalysisResult = analysis;
        }
    }

    /// <inheritdoc />
    public override ResultViews GetResults()
    {
        // Produces up to six views: analysis graph, interval graph and table for each enabled
        // side, in H-side then X-side order.
        ResultViews views = new();
        PhaseInfo phaseInfo = GetNormalizedPhaseInfo();

        // One lazy list is shared by all views, so the rows are expanded once, on the first
        // Generate call of any view, and reused by the rest; the default Lazy mode also makes
        // concurrent first access run the factory only once.
        Lazy<List<HrtResultExtended>> lazyTableResults = new(() => EnumerateViewResults().ToList());

        if (Settings.Connection.IsHSideOn)
        {
            // Tap info stays null when the document records no tap for this side, and the views
            // then carry no tap parameters.
            TapInfo? tapInfo = null;
            if (ActualResult.TestParameters.HSideTapIndex is not null)
            {
                tapInfo = TransformerMethodInfo.HSideWinding.GetTapInfo(ActualResult.TestParameters.HSideTapIndex.Value);
            }

            var connectionName = phaseInfo.HSideConnection;
            views.Views.Add(GetAnalysisGraphView("HRT-GraphAnalysis", lazyTableResults, useHSide: true, connectionName, tapInfo));
            views.Views.Add(GetGraphView("HRT-GraphInterval", lazyTableResults, useHSide: true, connectionName, tapInfo));
            views.Views.Add(GetTableView("HRT-Table", lazyTableResults, useHSide: true, connectionName, tapInfo));
        }

        if (Settings.Connection.IsXSideOn)
        {
            TapInfo? tapInfo = null;
            if (ActualResult.TestParameters.XSideTapIndex is not null)
            {
                tapInfo = TransformerMethodInfo.XSideWinding.GetTapInfo(ActualResult.TestParameters.XSideTapIndex.Value);
            }

            var connectionName = phaseInfo.XSideConnection;
            views.Views.Add(GetAnalysisGraphView("HRT-GraphAnalysis", lazyTableResults, useHSide: false, connectionName, tapInfo));
            views.Views.Add(GetGraphView("HRT-GraphInterval", lazyTableResults, useHSide: false, connectionName, tapInfo));
            views.Views.Add(GetTableView("HRT-Table", lazyTableResults, useHSide: false, connectionName, tapInfo));
        }

        return views;
    }

    /// <summary>
    /// View parameters are filled at creation time, but rows are produced only when Generate is
    /// invoked.
    /// </summary>
    private ResultView GetTableView(string name, Lazy<List<HrtResultExtended>> lazyTableResults, bool useHSide, string connectionName, TapInfo? tapInfo)
    {
        ResultView tableView = new(name, isGraphView: false);
        var windingIndex = useHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
        tableView.Parameters["windingIndex"] = windingIndex;
        tableView.Parameters["connectionName"] = connectionName;
        if (tapInfo is not null)
        {
            tableView.Parameters["tapIndex"] = tapInfo.Index;
            tableView.Parameters["tapLabel"] = tapInfo.Label;
        }

        // Analysis is read when the view is built; a later re-analysis does not update the
        // parameter already stored on this view.
        HrtResultSideAnalysis? sideAnalysisResult = useHSide ? ActualResult.AnalysisResult?.HSideAnalysisResult : ActualResult.AnalysisResult?.XSideAnalysisResult;
        tableView.Parameters["analysisResults"] = ConvertSideAnalysisResults(sideAnalysisResult);

        // Cancellation is checked before each row is added; TableData is assigned only after the
        // loop completes, so a cancelled run leaves it unset.
        tableView.Generate = cancellationToken =>
        {
            HrtTableData data = new() { WindingIndex = windingIndex };
            foreach (var row in EnumerateSideResults(useHSide, lazyTableResults.Value))
            {
                cancellationToken.ThrowIfCancellationRequested();
                data.Rows.Add(row);
            }
            tableView.TableData = data;
        };

        return tableView;
    }

    /// <summary>
    /// Interval graph view; the graph data itself is built by HrtGraph from the shared rows when
    /// Generate runs.
    /// </summary>
    private ResultView GetGraphView(string name, Lazy<List<HrtResultExtended>> lazyTableResults, bool useHSide, string connectionName, TapInfo? tapInfo)
    {
        ResultView graphView = new(name, isGraphView: true);
        var windingIndex = useHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
        graphView.Parameters["windingIndex"] = windingIndex;
        graphView.Parameters["connectionName"] = connectionName;
        if (tapInfo is not null)
        {
            graphView.Parameters["tapIndex"] = tapInfo.Index;
            graphView.Parameters["tapLabel"] = tapInfo.Label;
        }

        graphView.Generate = cancellationToken =>
        {
            graphView.GraphData = GetGraphData(lazyTableResults.Value, useHSide, cancellationToken);
        };
        return graphView;
    }

    /// <summary>
    /// Same parameter set as the table view plus the side analysis, which is captured here and
    /// reused when the graph is generated.
    /// </summary>
    private ResultView GetAnalysisGraphView(string name, Lazy<List<HrtResultExtended>> lazyTableResults, bool useHSide, string connectionName, TapInfo? tapInfo)
    {
        ResultView graphView = new(name, isGraphView: true);
        var windingIndex = useHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
        graphView.Parameters["windingIndex"] = windingIndex;
        graphView.Parameters["connectionName"] = connectionName;
        if (tapInfo is not null)
        {
            graphView.Parameters["tapIndex"] = tapInfo.Index;
            graphView.Parameters["tapLabel"] = tapInfo.Label;
        }

        var sideAnalysisResult = useHSide ? ActualResult.AnalysisResult?.HSideAnalysisResult : ActualResult.AnalysisResult?.XSideAnalysisResult;
        graphView.Parameters["analysisResults"] = ConvertSideAnalysisResults(sideAnalysisResult);

        graphView.Generate = cancellationToken =>
        {
            // Uses the analysis captured at view creation, not the value of
            // ActualResult.AnalysisResult at generation time.
            graphView.GraphData = GetAnalysisGraphData(lazyTableResults.Value, useHSide, sideAnalysisResult, cancellationToken);
        };
        return graphView;
    }

    public GraphData GetGraphData(IEnumerable<HrtResultExtended> extendedResults, bool useHSide, CancellationToken cancellationToken = default) =>
        HrtGraph.CreateResultGraphData(this, extendedResults, useHSide, cancellationToken);

    public GraphData GetAnalysisGraphData(IEnumerable<HrtResultExtended> extendedResults, bool useHSide,
        HrtResultSideAnalysis? sideAnalysisResult,
        CancellationToken cancellationToken = default) =>
        HrtGraph.CreateResultAnalysisGraphData(this, extendedResults, useHSide, sideAnalysisResult, cancellationToken);

    /// <summary>
    /// Projects combined rows onto one side: shared fields are copied and resistance, test current
    /// and both winding temperatures come from the chosen side; lazily evaluated, one output row
    /// per input row.
    /// </summary>
    public IEnumerable<HrtTableRow> EnumerateSideResults(bool useHSide, IEnumerable<HrtResultExtended> extendedResults)
    {
        var windingIndex = useHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;

        // Setup table
        foreach (var extendedResult in extendedResults)
        {
            HrtTableRow result = new()
            {
                IntervalNumber = extendedResult.IntervalNumber,
                WindingIndex = windingIndex,
                Timestamp = extendedResult.Timestamp,
                ElapsedSeconds = extendedResult.ElapsedSeconds,
                Temperatures = extendedResult.Temperatures.ToArray(),
                OilTemperature = extendedResult.OilTemperature,
                IsSkipped = extendedResult.IsSkipped
            };

            if (useHSide)
            {
                result.ActualResistance = extendedResult.HSideResistance;
                result.ITest = extendedResult.HSideITest;
                result.WindingTemperature = extendedResult.HSideWindingTemperature;
                result.EstimatedWindingTemperature = extendedResult.HSideEstimatedWindingTemperature;
            }
            else
            {
                result.ActualResistance = extendedResult.XSideResistance;
                result.ITest = extendedResult.XSideITest;
                result.WindingTemperature = extendedResult.XSideWindingTemperature;
                result.EstimatedWindingTemperature = extendedResult.XSideEstimatedWindingTemperature;
            }

            yield return result;
        }
    }

    /// <summary>
    /// A missing side analysis or one with result code None is reported as null, so callers never
    /// see an empty analysis object.
    /// </summary>
    private HrtAnalysisResult? ConvertSideAnalysisResults(HrtResultSideAnalysis? resultSideAnalysis) =>
        resultSideAnalysis == null || resultSideAnalysis.ResultCode == AnalysisResultCode.None
            ? null
            : new HrtAnalysisResult(resultSideAnalysis);

    /// <summary>
    /// Builds the data transfer object for a results view, analyzing first if no analysis exists
    /// yet.
    /// </summary>
    public HrtViewResultsDto CreateViewResults()
    {
        HrtViewResultsDto viewResults = new();

        FillViewHeader(viewResults);
        IEnumerable<HrtResultExtended> extendedResults = EnumerateViewResults();

        if (ActualResult.AnalysisResult == null)
        {
            // Rows are materialized once so the same instances are handed to the analyzer and then
            // added to the view, instead of enumerating and recomputing them twice.
            List<HrtResultExtended> extendedResultList = extendedResults.ToList();
            AnalyzeResults(extendedResultList);
            extendedResults = extendedResultList;
        }

        // Skip(1) drops the synthetic time-zero row that EnumerateViewResults always yields first;
        // for three stored results the view receives intervals 1 to 3.
        viewResults.Results.AddRange(extendedResults.Skip(1));
        viewResults.HSideAnalysisResult = ConvertSideAnalysisResults(ActualResult.AnalysisResult?.HSideAnalysisResult);
        viewResults.XSideAnalysisResult = ConvertSideAnalysisResults(ActualResult.AnalysisResult?.XSideAnalysisResult);
        return viewResults;
    }

    /// <summary>
    /// Deferred iterator: nothing is computed until enumeration, and the oil calculator, converters
    /// and analysis are read at that moment. Yields nothing for an empty document, otherwise a
    /// time-zero row followed by one row per stored result.
    /// </summary>
    public IEnumerable<HrtResultExtended> EnumerateViewResults()
    {
        if (ActualResult.Results.Count <= 0)
            yield break;

        // One calculator instance serves the whole enumeration so every row uses the same oil
        // model state.
        var oilTemperatureCalculator = GetOilTemperatureCalculator();

        // Synthetic start row at zero elapsed seconds, using the temperatures recorded when the
        // timer started; it carries no resistances, so ExtendResult is not applied and its winding
        // temperatures stay unset.
        HrtResultExtended firstResult = new()
        {
            IntervalNumber = 0,
            ElapsedSeconds = 0,
            OilTemperature = oilTemperatureCalculator.GetOilTemperature(0d),
            Temperatures = ActualResult.TemperaturesAtTimerStart.ToArray(),
            IsSkipped = false
        };
        FillEstimatedWindingTemperature(firstResult);
        yield return firstResult;

        // Setup table
        var extendedResults = ActualResult.Results.Select((result, index) => GetExtendedResult(index, result, oilTemperatureCalculator));
        foreach (var extendedResult in extendedResults)
        {
            yield return extendedResult;
        }
    }

    public HrtViewHeader CreateViewHeader()
    {
        HrtViewHeader viewHeader = new();
        FillViewHeader(viewHeader);
        return viewHeader;
    }

    /// <summary>
    /// The stored connection name wins; the settings name is used only when the document has none.
    /// </summary>
    private void FillViewHeader(HrtViewHeader viewHeader)
    {
        viewHeader.ConnectionName = ActualResult.TestParameters.Connection?.Name ?? Settings.Connection.Name;

        viewHeader.HSideWindingIndex = TransformerMethodInfo.HSideWindingIndex;
        viewHeader.HSideWindingText = TransformerMethodInfo.HSideWindingIndex.WindingIndexToShortString();
        viewHeader.XSideWindingIndex = TransformerMethodInfo.XSideWindingIndex;
        viewHeader.XSideWindingText = TransformerMethodInfo.XSideWindingIndex.WindingIndexToShortString();

        viewHeader.PhaseInfo = GetNormalizedPhaseInfo();

        // Tap info is resolved through the winding's tap list only when the document records an
        // index; otherwise the header tap stays unset.
        if (ActualResult.TestParameters.HSideTapIndex is not null)
        {
            viewHeader.HSideTap = TransformerMethodInfo.HSideWinding.GetTapInfo(ActualResult.TestParameters.HSideTapIndex.Value);
        }

        if (ActualResult.TestParameters.XSideTapIndex is not null)
        {
            viewHeader.XSideTap = TransformerMethodInfo.XSideWinding.GetTapInfo(ActualResult.TestParameters.XSideTapIndex.Value);
        }
    }

    private HrtResultExtended GetExtendedResult(int index, HrtResult result, OilTemperatureCalculator oilTemperatureCalculator)
    {
        // ReSharper disable once UseObjectOrCollectionInitializer
        HrtResultExtended resultExtended = new(result) { IntervalNumber = index + 1 };
        // Flags the first SkippedDatapointCount stored rows; with a count of 2, indices 0 and 1
        // (intervals 1 and 2) are skipped and index 2 is not.
        resultExtended.IsSkipped = index < Settings.AnalysisSettings.SkippedDatapointCount;

        // Oil and winding temperatures must be set before the estimate, which takes the row's oil
        // temperature as input.
        ExtendResult(resultExtended, oilTemperatureCalculator);

        FillEstimatedWindingTemperature(resultExtended);

        return resultExtended;
    }

    /// <summary>
    /// Fills an extended result with calculated data.
    /// </summary>
    /// <remarks>
    /// The input <see cref="resultExtended"/> must already be initialized with the measured result value.
    /// </remarks>
    /// <param name="resultExtended">The extended result to be filled.</param>
    /// <param name="oilTemperatureCalculator">The oil temperature calculator.</param>
    public void ExtendResult(HrtResultExtended resultExtended, OilTemperatureCalculator? oilTemperatureCalculator)
    {
        // With no calculator the oil temperature becomes null. Winding temperatures come from the
        // converters configured in UpdateConverters, so they follow the reference settings current
        // at call time.
        resultExtended.OilTemperature = oilTemperatureCalculator?.GetOilTemperature(resultExtended);
        resultExtended.HSideWindingTemperature = HSideResistanceToTemperatureConverter.Convert(resultExtended.HSideResistance);
        resultExtended.XSideWindingTemperature = XSideResistanceToTemperatureConverter.Convert(resultExtended.XSideResistance);
    }

    /// <summary>
    /// Estimates per side from elapsed time, oil temperature and the current side analysis; the
    /// result depends on whatever AnalysisResult holds when the row is built.
    /// </summary>
    private void FillEstimatedWindingTemperature(HrtResultExtended resultExtended)
    {
        resultExtended.HSideEstimatedWindingTemperature = HrtAnalyzer.GetEstimatedWindingTemperature(
            resultExtended.ElapsedSeconds, resultExtended.OilTemperature, ActualResult.AnalysisResult?.HSideAnalysisResult);
        resultExtended.XSideEstimatedWindingTemperature = HrtAnalyzer.GetEstimatedWindingTemperature(
            resultExtended.ElapsedSeconds, resultExtended.OilTemperature, ActualResult.AnalysisResult?.XSideAnalysisResult);
    }

    /// <returns>True, if results have been cleared.</returns>
    public bool OnSettingsChanged(bool referenceSettingsHasChanged)
    {
        // Three independent checks can each set the flag; all of them run, so several updates may
        // happen in one call.
        bool resultsCleared = false;
        // Phase is compared against the stored configuration and connection against the stored
        // copy; a missing stored configuration counts as a difference.
        if (Settings.Phase != ActualResult.TestParameters.PhaseConfiguration?.Phase || Settings.Connection != ActualResult.TestParameters.Connection)
        {
            // Tap indices are kept here, unlike ClearResults, because only phase or connection
            // changed.
            UpdateResultTestParameters(ActualResult, resetTaps: false);
            resultsCleared = true;
        }

        if (referenceSettingsHasChanged)
        {
            // No stored data changes here; winding temperatures pick up the new converter
            // parameters the next time rows are enumerated.
            UpdateConverters();
            resultsCleared = true;
        }

        // Re-analysis only happens when an analysis exists and was made with settings that differ
        // from the current ones.
        if (ActualResult.AnalysisResult != null && !Settings.AnalysisSettings.AreSame(ActualResult.AnalysisResult.AnalysisSettings))
        {
            ClearAnalysisResult();
            AnalyzeResults();
            resultsCleared = true;
        }

        return resultsCleared;
    }

    /// <summary>
    /// Writes a fresh connection copy and phase configuration from current settings into the given
    /// document; taps are reset to null unless resetTaps is false.
    /// </summary>
    private void UpdateResultTestParameters(HrtResultsModel result, bool resetTaps = true)
    {
        result.TestParameters.Connection = new Connection(Settings.Connection);
        result.TestParameters.PhaseConfiguration = CreateWindingResistancePhaseConfiguration(Settings.Phase, Settings.Connection.AlternativeValue);

        if (resetTaps)
        {
            UpdateResultTapIndices(result, hSideTapIndex: null, xSideTapIndex: null);
        }
    }

    /// <summary>
    /// Sets both tap indices on the current document; passing null for a side clears that side's
    /// tap.
    /// </summary>
    public void UpdateResultTapIndices(int? hSideTapIndex, int? xSideTapIndex)
    {
        UpdateResultTapIndices(ActualResult, hSideTapIndex, xSideTapIndex);
    }

    private static void UpdateResultTapIndices(HrtResultsModel result, int? hSideTapIndex, int? xSideTapIndex)
    {
        result.TestParameters.HSideTapIndex = hSideTapIndex;
        result.TestParameters.XSideTapIndex = xSideTapIndex;
    }

    public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos) =>
        new HrtReport(this, windingInfos);

    public override void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters) =>
        new PrintingThermalHrt(printer, this, printParameters).Print();

    /// <summary>
    /// Base header lines come first; the heat-run lines follow, and each tap label is written as
    /// null when no tap is recorded.
    /// </summary>
    protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteInspectionHeader(writer, csvSeparator);
        var viewHeader = CreateViewHeader();
        var hSideWindingText = TransformerMethodInfo.HSideWindingIndex.WindingIndexToLongString();
        var xSideWindingText = TransformerMethodInfo.XSideWindingIndex.WindingIndexToLongString();
        // Phase text joins the normalized phase name with the H-side and X-side connection names,
        // separated by a colon and a slash.
        var phaseText = $"{viewHeader.PhaseInfo.Phase}: {viewHeader.PhaseInfo.HSideConnection} / {viewHeader.PhaseInfo.XSideConnection}";
        CsvWriteHeaderLine(writer, csvSeparator, "Phase", phaseText);
        CsvWriteHeaderLine(writer, csvSeparator, "Connection", viewHeader.ConnectionName);
        CsvWriteHeaderLine(writer, csvSeparator, $"{hSideWindingText} Tap", viewHeader.HSideTap?.Label);
        CsvWriteHeaderLine(writer, csvSeparator, $"{xSideWindingText} Tap", viewHeader.XSideTap?.Label);
        CsvWriteHeaderLine(writer, csvSeparator, $"{hSideWindingText} Current [A]", Settings.HSideCurrent.DoubleToString());
        CsvWriteHeaderLine(writer, csvSeparator, $"{xSideWindingText} Current [A]", Settings.XSideCurrent.DoubleToString());
        CsvWriteHeaderLine(writer, csvSeparator, $"Measurement Interval [s]", $"{Settings.MeasurementInterval}");
        // Transformer reference temperature, followed by the analysis settings' reference
        // temperature under the same label.
        CsvWriteHeaderLine(writer, csvSeparator, $"Reference Temperature [{FormatHelpers.TemperatureUnit}]",
            Transformer.ReferenceTemperature.FormatTemperature());
        CsvWriteHeaderLine(writer, csvSeparator, $"Reference Temperature [{FormatHelpers.TemperatureUnit}]",
            Settings.AnalysisSettings.ReferenceTemperature.FormatTemperature());
        CsvWriteHeaderLine(writer, csvSeparator, $"{hSideWindingText} Reference Resistance [Ω]",
            Settings.AnalysisSettings.HSideReferenceResistance.DoubleToString());
        CsvWriteHeaderLine(writer, csvSeparator, $"{xSideWindingText} Reference Resistance [Ω]",
            Settings.AnalysisSettings.XSideReferenceResistance.DoubleToString());
        CsvWriteHeaderLine(writer, csvSeparator, $"Oil Temp. Model", Settings.AnalysisSettings.OilTemperatureModel.FormatOilTemperatureModel());
        CsvWriteHeaderLine(writer, csvSeparator, $"θt=0 [{FormatHelpers.TemperatureUnit}]", Settings.AnalysisSettings.OilStartTemperature.FormatTemperature());
        CsvWriteHeaderLine(writer, csvSeparator, $"θt=end [{FormatHelpers.TemperatureUnit}]", Settings.AnalysisSettings.OilEndTemperature.FormatTemperature());
        CsvWriteHeaderLine(writer, csvSeparator, $"θecm [{FormatHelpers.TemperatureUnit}]", Settings.AnalysisSettings.OilEcmTemperature.FormatTemperature());
        CsvWriteHeaderLine(writer, csvSeparator, $"Oil Temp. Probes", TemperatureHelpers.FormatEnabledTemperatureProbes(Settings.AnalysisSettings.GetOilTemperatureSettings()));
        CsvWriteHeaderLine(writer, csvSeparator, $"Skip Data Points", $"{Settings.AnalysisSettings.SkippedDatapointCount}");
    }

    /// <summary>
    /// Writes per-side analysis summaries, then a header row and one line per expanded row,
    /// including the time-zero row.
    /// </summary>
    protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteResults(writer, csvSeparator);
        var hSideWindingText = TransformerMethodInfo.HSideWindingIndex.WindingIndexToShortString();
        var xSideWindingText = TransformerMethodInfo.XSideWindingIndex.WindingIndexToShortString();

        // Written for both sides even when a side is off; the null analysis then propagates
        // through every value passed to the formatters.
        void WriteAnalysisResult(string windingText, HrtResultSideAnalysis? analysisResult)
        {
            CsvWriteHeaderLine(writer, csvSeparator, $"{windingText} Analysis result", (analysisResult?.ResultCode).FormatAnalysisResultCode());

            CsvWriteHeaderLine(writer, csvSeparator, $"{windingText} B [{FormatHelpers.TemperatureUnit}]", (analysisResult?.DeltaTemperature).TemperatureToString());
            CsvWriteHeaderLine(writer, csvSeparator, $"{windingText} θw0 [{FormatHelpers.TemperatureUnit}]", (analysisResult?.EstimatedWindingStartTemperature).TemperatureToString());
            // Thermal time is stored in seconds and written in minutes: 1800 becomes 30; a null
            // analysis stays null through the division.
            CsvWriteHeaderLine(writer, csvSeparator, $"{windingText} Tw [min]", (analysisResult?.WindingThermalTime / 60d).DoubleToString());
            writer.WriteLine();
        }

        WriteAnalysisResult(hSideWindingText, ActualResult.AnalysisResult?.HSideAnalysisResult);
        WriteAnalysisResult(xSideWindingText, ActualResult.AnalysisResult?.XSideAnalysisResult);

        string[] startHeaderValues =
        {
            "Time Elapsed [s]",
            $"{hSideWindingText} ITest [A]", $"{hSideWindingText} RMeas [Ω]",
            $"{hSideWindingText} θwm [{FormatHelpers.TemperatureUnit}]", $"{hSideWindingText} θw [{FormatHelpers.TemperatureUnit}]",
            $"{xSideWindingText} ITest [A]", $"{xSideWindingText} RMeas [Ω]",
            $"{xSideWindingText} θwm [{FormatHelpers.TemperatureUnit}]", $"{xSideWindingText} θw [{FormatHelpers.TemperatureUnit}]",
            $"θom [{FormatHelpers.TemperatureUnit}]"
        };
        // Five probe columns T1 to T5 follow the ten fixed columns, giving fifteen columns that
        // match the fifteen values written per row.
        string[] endHeaderValues =
            { $"T1 [{FormatHelpers.TemperatureUnit}]", $"T2 [{FormatHelpers.TemperatureUnit}]", $"T3 [{FormatHelpers.TemperatureUnit}]", $"T4 [{FormatHelpers.TemperatureUnit}]", $"T5 [{FormatHelpers.TemperatureUnit}]" };
        CsvWriteTableLine(writer, csvSeparator, startHeaderValues.Concat(endHeaderValues).ToArray());

        var extendedResults = EnumerateViewResults();
        foreach (var extendedResult in extendedResults)
        {
            List<string> values = new()
            {
                extendedResult.ElapsedSeconds.DoubleToString(),
                extendedResult.HSideITest.DoubleToString(),
                extendedResult.HSideResistance.DoubleToString(),
                extendedResult.HSideWindingTemperature.TemperatureToString(),
                extendedResult.HSideEstimatedWindingTemperature.TemperatureToString(),
                extendedResult.XSideITest.DoubleToString(),
                extendedResult.XSideResistance.DoubleToString(),
                extendedResult.XSideWindingTemperature.TemperatureToString(),
                extendedResult.XSideEstimatedWindingTemperature.TemperatureToString(),
                extendedResult.OilTemperature.TemperatureToString(),
                extendedResult.Temperatures[1].TemperatureToString(),
                extendedResult.Temperatures[2].TemperatureToString(),
                extendedResult.Temperatures[3].TemperatureToString(),
                extendedResult.Temperatures[4].TemperatureToString(),
                extendedResult.Temperatures[5].TemperatureToString()
            };
            CsvWriteTableLine(writer, csvSeparator, values);
        }
    }
}
