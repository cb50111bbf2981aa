/*
 * Builds the magnetic balance section of a measurement report from an MbResultProvider. The
 * constructor caches the provider, its transformer and its method model. CreateReportMeasurements
 * then fills a ReportMbMeasurement with the test settings, the TCI, the connection of each phase,
 * three formatted result rows and, when it is requested and results exist, the bar graph that
 * MbGraph builds.
 */
using Peldetix.Service.Graphs;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Device.Driver.DrabeDex;
using Peldetix.MeasurementMethod.MagneticBalance.DbModels;
using Peldetix.TestObject.DbModels;
using Peldetix.Service.Models;
using Peldetix.MeasurementMethod.Dtos;
using System.Linq;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.MagneticBalance.Dtos;

namespace Peldetix.MeasurementMethod.MagneticBalance.Report;

internal class MbReport : MeasurementReportBase
{
    private readonly MbResultProvider _resultProvider;
    private readonly MbMethodModel _measurementMethod;
    private readonly TransformerModel _transformer;

    public MbReport(MbResultProvider resultProvider, ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
    {
        // The null check comes first because the next two lines read from the provider.
        _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
        _transformer = _resultProvider.Transformer;
        _measurementMethod = _resultProvider.MeasurementMethod;
    }

    public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs, ParametersDictionary parameters)
    {
        // A null onlyGraphs list means every graph named in MbConstants.AllReportGraphs is
        // eligible.
        return CreateMagneticBalanceMeasurements(onlyGraphs ?? MbConstants.AllReportGraphs, parameters);
    }

    private ReportMeasurement CreateMagneticBalanceMeasurements(IList<string> selectedGraphs, ParametersDictionary parameters)
    {
        MbResultsModel results = _resultProvider.ActualResult;

        ReportMbMeasurement reportItem = new ReportMbMeasurement();
        FillBaseReportMeasurement(reportItem);
        // The absolute voltage table is included unless the "mbPdfShowVoltageTable" parameter is
        // set to false.
        reportItem.AddAbsoluteVoltageTable = parameters.GetOrDefault<bool>("mbPdfShowVoltageTable", true);

        reportItem.Settings = new ReportMbSettings
        {
            Voltage = $"{_measurementMethod.Settings.Voltage}V",
            Frequency = $"{_measurementMethod.Settings.Frequency}Hz",
        };
        // The TCI is stored twice, as formatted text and as a plain number scaled by 100; for
        // example, 0.025 gives 2.5.
        reportItem.TCI = MbFormatHelpers.FormatterTci.Format(results.TCI, "vu");
        reportItem.TCIValue = results.TCI * 100;
        // Each phase's high-side connection from the phase configurations is listed as a
        // connection info.
        List<PhaseInfo> phases = results.PhaseConfigurations.ToTurnsRatioPhaseInfos(_transformer);
        reportItem.ConnectionInfos.AddRange(phases.Select(phaseInfo => new SingleConnectionInfo(phaseInfo.Phase, phaseInfo.HSideConnection)));

        var tableData = MbHelpers.ConvertToTableData(results);
        // Exactly three rows are read by index, so ConvertToTableData must return at least three,
        // or this throws.
        reportItem.ReportResults = new List<ReportMbResult>
        {
            ConvertMagneticBalanceRowResult(tableData.Rows[0]),
            ConvertMagneticBalanceRowResult(tableData.Rows[1]),
            ConvertMagneticBalanceRowResult(tableData.Rows[2]),
        };

        // The graph is added only when it was selected and at least one result exists.
        if (selectedGraphs.Contains("MB-GraphMagneticBalance") && results.Results.Count > 0)
        {
            GraphData graphData = MbGraph.CreateReportGraphData(_resultProvider);
            reportItem.Graphs.Add(CreateMagneticBalanceBarGraph(graphData));
        }

        return reportItem;
    }

    private ReportMbResult ConvertMagneticBalanceRowResult(MbTableRow rowResults)
    {
        // Null values turn into empty text through FormatOrEmpty instead of a formatted number.
        string FormatVoltageRelative(double? voltageRelative)
        {
            return FormatHelpers.FormatOrEmpty(voltageRelative,
                (double value) => MbFormatHelpers.FormatterVoltageRelative.Format(value, "vu"));
        }

        string FormatVoltage(double? voltage)
        {
            return FormatHelpers.FormatOrEmpty(voltage,
                (double value) => MbFormatHelpers.FormatterVoltage.Format(value, "vpu"));
        }

        return new ReportMbResult
        {
            Timestamp = rowResults.Timestamp,
            Phase = rowResults.Phase,
            ITest = MbFormatHelpers.FormatterITest.Format(rowResults.ITest, "vp"),

            VoltagesRelativeA = FormatVoltageRelative(rowResults.VoltageRelatives[0]),
            VoltagesRelativeB = FormatVoltageRelative(rowResults.VoltageRelatives[1]),
            VoltagesRelativeC = FormatVoltageRelative(rowResults.VoltageRelatives[2]),

            VoltageA = FormatVoltage(rowResults.Voltages[0]),
            VoltageB = FormatVoltage(rowResults.Voltages[1]),
            VoltageC = FormatVoltage(rowResults.Voltages[2]),
        };
    }

    protected static Graph CreateMagneticBalanceBarGraph(GraphData graphData)
    {
        return GraphCreator.CreateMagneticBalanceBarGraph(graphData);
    }
}
