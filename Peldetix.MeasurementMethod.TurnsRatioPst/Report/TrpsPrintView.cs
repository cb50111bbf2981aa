/*
 * Turns a TRPS result provider's data into a report measurement. The report fills the common
 * measurement fields, adds phase-shift text, settings text and connection infos, and converts each
 * table row into formatted strings. It then adds the selected absolute and relative graphs from
 * TrpsGraph. Graphs are built only when at least one result row exists, and empty graphs are left
 * out.
 */
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Report;

/// <summary>
/// Taps is nullable, so the parameters may carry no tap selection.
/// </summary>
internal class TrpsPrintViewParameters
{
    public ActualTaps? Taps { get; set; }
}

/// <summary>
/// Report helper class.
/// </summary>
internal class TrpsReport : MeasurementReportBase
{
    /// <summary>
    /// Held as the TRPS provider type to reach graph names, method settings, phase infos and result
    /// enumeration.
    /// </summary>
    private readonly TurnsRatioResultProviderBase _resultProvider;

    /// <summary>
    /// Each quantity has its own formatter, cast to FormatBase to call Format with the "vp" format
    /// string.
    /// </summary>
    private readonly Func<double, string> _formatVoltageRatio = (value) => ((FormatBase)TrpsFormatHelpers.FormatterVoltageRatio).Format(value, "vp");
    private readonly Func<double, string> _formatRatedVoltage = (value) => ((FormatBase)TrpsFormatHelpers.FormatterRatedVoltage).Format(value, "vp");
    private readonly Func<double, string> _formatItest = (value) => ((FormatBase)TrpsFormatHelpers.FormatterITest).Format(value, "vp");
    private readonly Func<double, string> _formatError = (value) => ((FormatBase)TrpsFormatHelpers.FormatterError).Format(value, "vp");
    private readonly Func<double, string> _formatAngle = (value) => ((FormatBase)TrpsFormatHelpers.FormatterAngle).Format(value, "vp");

    public TrpsReport(TurnsRatioResultProviderBase resultProvider, ReportWindingInfo[] windingInfos)
        : base(resultProvider, windingInfos)
    {
        _resultProvider = resultProvider;
    }

    public override ReportMeasurement CreateReportMeasurements(
        bool skipEmptyResults,
        IList<string>? onlyGraphs,
        ParametersDictionary? parameters)
    {
        // A null graph selection means every report graph the provider offers.
        return CreateTrpsReportMeasurements(skipEmptyResults, onlyGraphs ?? _resultProvider.AllReportGraphs);
    }

    /// <summary>
    /// Creates a new report measurement.
    /// </summary>
    /// <param name="skipEmptyResults">True to skip empty results.</param>
    /// <param name="selectedGraphs">List of a selected graphs.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>A new report measurement.</returns>
    private ReportMeasurement CreateTrpsReportMeasurements(
        bool skipEmptyResults,
        IList<string> selectedGraphs,
        CancellationToken cancellationToken = default)
    {
        // The provider creates the TRPS report object; its Measurement part gets the common fields
        // before the TRPS-specific ones.
        var reportMeasurement = _resultProvider.CreateReportMeasurement();

        FillBaseReportMeasurement(reportMeasurement.Measurement);

        reportMeasurement.PhaseShifting = FormatHelpers.PhaseShiftAngleToString(_resultProvider.TransformerMethodInfo.PhaseShift);
        reportMeasurement.Settings.Voltage = $"{FormatHelpers.DoubleToString(_resultProvider.MethodSettings.Voltage)}V";
        reportMeasurement.Settings.MaxError = $"{FormatHelpers.PercentToString(_resultProvider.MethodSettings.MaxError)}%";
        // One connection info per phase info, in the provider's order.
        reportMeasurement.ConnectionInfos.AddRange(_resultProvider.PhaseInfos.Select(phaseInfo => new DoubleConnectionInfo(phaseInfo)));

        // Skips graphs that report themselves empty.
        void AddGraph(GraphData graphData)
        {
            if (!graphData.IsEmpty)
            {
                reportMeasurement.Graphs.Add(CreateStandardGraph(graphData));
            }
        }

        // Rows come from the provider already filtered by skipEmptyResults and are converted
        // before any graph is built.
        var results = _resultProvider.EnumerateAllResults(skipEmptyResults, null, cancellationToken);

        foreach (var result in results)
        {
            reportMeasurement.ReportResults.Add(ConvertTableRowResult(result));
        }

        // A report without result rows gets no graphs; graphs here are always built in the
        // non-thermal-print form.
        if (reportMeasurement.ReportResults.Count > 0)
        {
            if (selectedGraphs.Contains(_resultProvider.GraphVoltageRatioAbsolute))
            {
                AddGraph(TrpsGraph.CreateAbsoluteGraphData(_resultProvider, false, cancellationToken));
            }

            if (selectedGraphs.Contains(_resultProvider.GraphVoltageRatioRelative))
            {
                AddGraph(TrpsGraph.CreateRelativeGraphData(_resultProvider, false, cancellationToken));
            }
        }

        return reportMeasurement.Measurement;
    }

    /// <summary>
    /// Maps one table row to the report's string fields. U1 and U2 take the H-side and X-side rated
    /// voltages, and each nullable number goes through FormatOrEmpty with the formatter for its
    /// quantity.
    /// </summary>
    private ReportTrpsResult ConvertTableRowResult(TrpsTableRow rowResult)
    {
        return new ReportTrpsResult
        {
            Timestamp = rowResult.Timestamp,
            HSideTapLabel = rowResult.HSideTapLabel,
            XSideTapLabel = rowResult.XSideTapLabel,
            Phase = rowResult.Phase,
            U1 = FormatHelpers.FormatOrEmpty(rowResult.HSideRatedVoltage, _formatRatedVoltage),
            U2 = FormatHelpers.FormatOrEmpty(rowResult.XSideRatedVoltage, _formatRatedVoltage),
            RatedVoltageRatio = FormatHelpers.FormatOrEmpty(rowResult.RatedVoltageRatio, _formatVoltageRatio),
            ITest = FormatHelpers.FormatOrEmpty(rowResult.ITest, _formatItest),
            VoltageRatio = FormatHelpers.FormatOrEmpty(rowResult.VoltageRatio, _formatVoltageRatio),
            Angle = FormatHelpers.FormatOrEmpty(rowResult.Angle, _formatAngle),
            Error = FormatHelpers.FormatOrEmpty(rowResult.Error, _formatError),
            TestPassed = FormatHelpers.BooleanToString(rowResult.TestPassed),
        };
    }
}
