/*
 * Builds the report model for a heat-run measurement from a result provider. It fills the shared
 * base fields, turns the method settings into display strings, looks up tap labels, formats each
 * side's analysis and every interval row, and then adds graphs. Graphs are added only when at
 * least one row exists and at least one graph is selected. They follow a fixed order: H side
 * before X side, and on each switched-on side the analysis graph before the interval graph. The
 * report classes below hold only strings, flags and lists, so all formatting happens here.
 */
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.MeasurementMethod.HeatRunTest.Report;

internal partial class HrtReport : MeasurementReportBase
{
    /// <summary>
    /// Source of the settings, the actual result model, the tap labels and the view rows; the base
    /// class receives the same provider.
    /// </summary>
    private readonly HrtResultProvider _resultProvider;
    /// <summary>
    /// Cached from the provider's measurement method in the constructor. If the method's Settings
    /// property is later given a new object, this field still refers to the old one.
    /// </summary>
    private readonly HrtMethodSettings _methodSettings;

    public HrtReport(
        HrtResultProvider resultProvider,
        ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
    {
        // Throws ArgumentNullException for a null provider before Settings is read from it on the
        // next line.
        _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
        _methodSettings = _resultProvider.MeasurementMethod.Settings;
    }

    /// <summary>
    /// The parameters dictionary is not used. A null graph list selects all report graphs, but an
    /// empty list selects none, because graphs are added only when the selection count is above
    /// zero.
    /// </summary>
    public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string> onlyGraphs, ParametersDictionary parameters)
    {
        return CreateHrtMeasurements(skipEmptyResults, onlyGraphs ?? HrtConstants.AllReportGraphs);
    }

    private ReportMeasurement CreateHrtMeasurements(bool skipEmptyResults, IList<string> selectedGraphs)
    {
        var result = new ReportHrtMeasurement();
        // Supplies the tap indices and the analysis result. The interval rows come separately from
        // EnumerateViewResults.
        HrtResultsModel resultsModel = _resultProvider.ActualResult;

        // Fills the fields common to every measurement kind before the heat-run specific ones.
        FillBaseReportMeasurement(result);

        // Every setting becomes display text here. Currents get an " A" suffix and the interval an
        // " s" suffix, so an interval of 60 becomes "60 s". Reference temperature and resistances
        // go through the shared formatters and are trimmed.
        result.Settings = new ReportHrtSettings
        {
            HSideCurrent = $"{_methodSettings.HSideCurrent} A",
            XSideCurrent = $"{_methodSettings.XSideCurrent} A",
            MeasurementInterval = $"{_methodSettings.MeasurementInterval} s",
            MeasurementCount = $"{_methodSettings.MeasurementCount}",
            ConnectionName = _methodSettings.Connection.Name,
            PhaseInfo = _resultProvider.GetNormalizedPhaseInfo(),
            OilTemperatureSettings = HrtFormatHelpers.FormatOilTemperatureModel(_methodSettings.AnalysisSettings),
            ReferenceTemperature = _methodSettings.AnalysisSettings.ReferenceTemperature.FormatTemperatureWithUnit().Trim(),
            HSideReferenceResistance = _methodSettings.AnalysisSettings.HSideReferenceResistance
                .FormatOrEmpty(HrtFormatHelpers.FormatterResistanceShort, "v pu").Trim(),
            XSideReferenceResistance = _methodSettings.AnalysisSettings.XSideReferenceResistance
                .FormatOrEmpty(HrtFormatHelpers.FormatterResistanceShort, "v pu").Trim(),
            SkippedDataPointCount = $"{_methodSettings.AnalysisSettings.SkippedDatapointCount}"
        };

        // Tap labels come from the tap indices stored in the result's test parameters, not from
        // the current settings.
        result.HSideTapLabel = _resultProvider.GetHSideTapLabel(resultsModel.TestParameters.HSideTapIndex);
        result.XSideTapLabel = _resultProvider.GetXSideTapLabel(resultsModel.TestParameters.XSideTapIndex);

        // AnalysisResult may be null. The null-conditional then passes null for both sides, which
        // yields an invalid result with an empty error.
        result.HSideAnalysisResult = CreateReportAnalysisResult(resultsModel.AnalysisResult?.HSideAnalysisResult);
        result.XSideAnalysisResult = CreateReportAnalysisResult(resultsModel.AnalysisResult?.XSideAnalysisResult);

        // Materialized once because the same list feeds the row conversion and up to four graph
        // builders (two graphs on each of two sides).
        var extendedResults = _resultProvider.EnumerateViewResults().ToList();
        // CreateReportResults is an iterator, so AddRange is where the rows are actually
        // converted.
        result.Results.AddRange(CreateReportResults(extendedResults));

        // An empty result table or an empty graph selection produces a report with no graphs.
        if (result.Results.Count > 0 && selectedGraphs.Count > 0)
        {
            // The boolean passed to HrtGraph selects the H side (true) or the X side (false).
            if (_methodSettings.Connection.IsHSideOn)
            {
                if (selectedGraphs.Contains(HrtConstants.GraphAnalysis))
                {
                    result.Graphs.Add(CreateStandardGraph(
                        HrtGraph.CreateReportAnalysisGraphData(_resultProvider, extendedResults, true)));
                }
                if (selectedGraphs.Contains(HrtConstants.GraphInterval))
                {
                    result.Graphs.Add(CreateStandardGraph(
                        HrtGraph.CreateReportGraphData(_resultProvider, extendedResults, true)));
                }
            }
            // With both sides on, the graphs are added as H analysis, H interval, X analysis, X
            // interval.
            if (_methodSettings.Connection.IsXSideOn)
            {
                if (selectedGraphs.Contains(HrtConstants.GraphAnalysis))
                {
                    result.Graphs.Add(CreateStandardGraph(
                        HrtGraph.CreateReportAnalysisGraphData(_resultProvider, extendedResults, false)));
                }
                if (selectedGraphs.Contains(HrtConstants.GraphInterval))
                {
                    result.Graphs.Add(CreateStandardGraph(
                        HrtGraph.CreateReportGraphData(_resultProvider, extendedResults, false)));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Turns one side's analysis into display strings for the report.
    /// </summary>
    private ReportAnalysisResult CreateReportAnalysisResult(HrtResultSideAnalysis analysisResult)
    {
        // A missing analysis gives IsValid false with an empty Error. A failed analysis gives
        // IsValid false with a formatted result code, so the two cases stay distinguishable.
        if (analysisResult == null)
        {
            return new ReportAnalysisResult
            {
                IsValid = false,
                Error = string.Empty,
            };
        }

        // The values are formatted whatever the result code is, so a failed analysis still shows
        // any values it carries.
        var result = new ReportAnalysisResult
        {
            IsValid = analysisResult.ResultCode == AnalysisResultCode.Success,
            DeltaTemperature = analysisResult.DeltaTemperature.FormatTemperatureWithUnit(),
            EstimatedWindingStartTemperature = analysisResult.EstimatedWindingStartTemperature.FormatTemperatureWithUnit(),
            WindingThermalTime = analysisResult.WindingThermalTime
                .FormatOrEmpty(HrtFormatHelpers.FormatterWindingThermalTime, "v u"),
        };
        // Assigned after the initializer because it depends on the IsValid value computed there.
        result.Error = result.IsValid ? string.Empty
            : HrtFormatHelpers.FormatAnalysisResultCode(analysisResult.ResultCode);

        return result;
    }

    /// <summary>
    /// Converts each extended result into one string-only report row, in input order. Nothing is
    /// filtered out: skipped rows are kept and only flagged through IsSkipped.
    /// </summary>
    private IEnumerable<ReportHrtResult> CreateReportResults(IEnumerable<HrtResultExtended> extendedResults)
    {
        foreach (var result in extendedResults)
        {
            // The five temperature columns are read from the Temperatures array through the base
            // helper with channel numbers 1 to 5. ITest and resistance use the "vp" pattern, and
            // winding and oil temperatures use plain temperature formatting.
            yield return new ReportHrtResult
            {
                Timestamp = result.Timestamp,
                ElapsedSeconds = result.ElapsedSeconds.FormatElapsedSeconds(false),
                Temperature1 = FormatTemperatures(result.Temperatures, 1, true),
                Temperature2 = FormatTemperatures(result.Temperatures, 2, true),
                Temperature3 = FormatTemperatures(result.Temperatures, 3, true),
                Temperature4 = FormatTemperatures(result.Temperatures, 4, true),
                Temperature5 = FormatTemperatures(result.Temperatures, 5, true),

                HSideITest = result.HSideITest.FormatOrEmpty(v => HrtFormatHelpers.FormatterITest.Format(v, "vp")),
                HSideResistance = result.HSideResistance.FormatOrEmpty(v => HrtFormatHelpers.FormatterResistance.Format(v, "vp")),
                HSideWindingTemperature = result.HSideWindingTemperature.FormatTemperature(),
                HSideEstimatedWindingTemperature = result.HSideEstimatedWindingTemperature.FormatTemperature(),

                XSideITest = result.XSideITest.FormatOrEmpty(v => HrtFormatHelpers.FormatterITest.Format(v, "vp")),
                XSideResistance = result.XSideResistance.FormatOrEmpty(v => HrtFormatHelpers.FormatterResistance.Format(v, "vp")),
                XSideWindingTemperature = result.XSideWindingTemperature.FormatTemperature(),
                XSideEstimatedWindingTemperature = result.XSideEstimatedWindingTemperature.FormatTemperature(),

                OilTemperature = result.OilTemperature.FormatTemperature(),
                IsSkipped = result.IsSkipped,
            };
        }
    }
}

/// <summary>
/// Report model for one heat-run measurement. Kind is the heat-run measurement kind as text, and
/// the short method name is fixed.
/// </summary>
public class ReportHrtMeasurement : ReportMeasurement
{
    public override string Kind { get; } = MeasurementKind.HeatRunTest.ToString();
    public override string MethodShortName { get; } = "HRT";

    public ReportHrtSettings Settings { get; set; } = new ReportHrtSettings();

    public string HSideTapLabel { get; set; } = string.Empty;
    public string XSideTapLabel { get; set; } = string.Empty;

    public List<ReportHrtResult> Results { get; set; } = new List<ReportHrtResult>();

    /// <summary>
    /// Defaults to a blank invalid result. CreateHrtMeasurements replaces both sides' results on
    /// every build.
    /// </summary>
    public ReportAnalysisResult HSideAnalysisResult { get; set; } = new ReportAnalysisResult();
    public ReportAnalysisResult XSideAnalysisResult { get; set; } = new ReportAnalysisResult();

    /// <summary>
    /// Filled only when rows exist and graphs are selected; otherwise it stays empty.
    /// </summary>
    public List<Graph> Graphs { get; set; } = new List<Graph>();
}

/// <summary>
/// The method settings as preformatted display text. Every string defaults to empty.
/// </summary>
public class ReportHrtSettings
{
    public string HSideCurrent { get; set; } = string.Empty;
    public string XSideCurrent { get; set; } = string.Empty;
    public PhaseInfo PhaseInfo { get; set; } = new PhaseInfo();
    public string ConnectionName { get; set; } = string.Empty;
    public string MeasurementInterval { get; set; } = string.Empty;
    public string MeasurementCount { get; set; } = string.Empty;
    public string ReferenceTemperature { get; set; } = string.Empty;
    public string HSideReferenceResistance { get; set; } = string.Empty;
    public string XSideReferenceResistance { get; set; } = string.Empty;
    public string SkippedDataPointCount { get; set; } = string.Empty;
    public string OilTemperatureSettings { get; set; } = string.Empty;

}

/// <summary>
/// One side's analysis as display strings. IsValid false with an empty Error means no analysis was
/// available.
/// </summary>
public class ReportAnalysisResult
{
    public bool IsValid { get; set; }
    public string Error { get; set; } = string.Empty;
    public string DeltaTemperature { get; set; } = string.Empty;
    public string EstimatedWindingStartTemperature { get; set; } = string.Empty;
    public string WindingThermalTime { get; set; } = string.Empty;
}

/// <summary>
/// One formatted interval row. Timestamp stays a raw value; everything else except IsSkipped is
/// text.
/// </summary>
public class ReportHrtResult
{
    public DateTimeOffset? Timestamp { get; set; }
    public string ElapsedSeconds { get; set; } = string.Empty;
    public string Temperature1 { get; set; } = string.Empty;
    public string Temperature2 { get; set; } = string.Empty;
    public string Temperature3 { get; set; } = string.Empty;
    public string Temperature4 { get; set; } = string.Empty;
    public string Temperature5 { get; set; } = string.Empty;
    public string HSideResistance { get; set; } = string.Empty;
    public string HSideITest { get; set; } = string.Empty;
    public string HSideWindingTemperature { get; set; } = string.Empty;
    public string HSideEstimatedWindingTemperature { get; set; } = string.Empty;
    public string XSideResistance { get; set; } = string.Empty;
    public string XSideITest { get; set; } = string.Empty;
    public string XSideWindingTemperature { get; set; } = string.Empty;
    public string XSideEstimatedWindingTemperature { get; set; } = string.Empty;
    public string OilTemperature { get; set; } = string.Empty;
    public bool IsSkipped { get; set; }
}
