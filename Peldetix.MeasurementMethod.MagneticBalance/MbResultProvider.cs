/*
 * Holds the magnetic balance results of one measurement and turns them into screen views, DTOs,
 * report creators, thermal prints and CSV output. Initialize and SetResults reject any method or
 * results whose kind is not MB or whose type does not match, which keeps the casts in
 * MeasurementMethod and the later reads of ActualResult valid. ActualResult is the state every
 * other member shares: clearing, table views, graph data from MbGraph and reports from MbReport
 * all read or change it. Row values, completed counts, timestamps and the TCI are all derived from
 * it through MbHelpers, and UpdateImbalance recomputes the TCI after entries are removed.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.MagneticBalance.Dtos;
using Peldetix.MeasurementMethod.MagneticBalance.DbModels;
using Peldetix.MeasurementMethod.MagneticBalance.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Device.Driver.DrabeDex;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;

#nullable enable

namespace Peldetix.MeasurementMethod.MagneticBalance;

internal class MbResultProvider : TransformerResultProviderBase
{
    /// <summary>
    /// Initialize and SetResults both check incoming objects against this kind.
    /// </summary>
    private const MeasurementKind OwnMeasurementKind = MeasurementKind.MB;

    private const string ResultViewTable = "MB-Table";
    private const string ResultViewAbsoluteTable = "MB-AbsoluteTable";
    private const string ResultViewGraph = "MB-Graph";

    /// <summary>
    /// Starts as an empty model so members can read it before SetResults runs; SetResults replaces
    /// the whole instance.
    /// </summary>
    public MbResultsModel ActualResult { get; private set; } = new MbResultsModel();

    public MbResultProvider(ILogger logger) : base(logger) { }

    /// <summary>
    /// Initialize refuses any method that is not an MbMethodModel, so this cast succeeds once
    /// Initialize has passed.
    /// </summary>
    public MbMethodModel MeasurementMethod => (MbMethodModel)MeasurementInfo.MeasurementMethod;

    public MbMethodSettings Settings => MeasurementMethod.Settings;

    public override MeasurementResultBase MeasurementResult => ActualResult;

    public override void Initialize(MeasurementInfo measurementInfo)
    {
        // Both the kind and the runtime type are checked, because a method marked MB but of
        // another type would make the MeasurementMethod cast throw later.
        if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind
            || measurementInfo.MeasurementMethod is not MbMethodModel)
        {
            throw new ParameterException("Wrong measurement method.");
        }

        // The base only receives the info after the check, so a wrong method never reaches base
        // state.
        base.Initialize(measurementInfo);
    }

    public override void SetResults(MeasurementResultBase resultsBase)
    {
        if (resultsBase.Kind != OwnMeasurementKind || resultsBase is not MbResultsModel actualResult)
        {
            throw new ParameterException("Wrong measurement results.");
        }

        ActualResult = actualResult;
        MbMethodModel measurementMethod = MeasurementMethod;
        // An existing LastTestTime is kept; only an unset one is filled from the newest result
        // timestamp.
        if (!measurementMethod.LastTestTime.HasValue)
        {
            measurementMethod.LastTestTime = MbHelpers.GetLastResultTimestamp(ActualResult);
        }
    }

    protected override MbResultsModel CreateNewResults(Guid resultsGuid)
    {
        MbResultsModel newResults = new MbResultsModel();
        DateTimeOffset timestamp = DateTimeOffset.Now;
        // The document id combines the inspection id, the "mb" tag and the given guid.
        string documentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, "mb", resultsGuid);
        newResults.InitializeDocumentBaseFields(documentId, timestamp, resultsGuid);
        // One phase configuration is created per available phase and stored under that phase name.
        foreach (string phase in TransformerMethodInfo.AvailablePhases)
        {
            newResults.PhaseConfigurations[phase] = CreateTurnsRatioPhaseConfiguration(phase);
        }
        return newResults;
    }

    public override void ClearResults()
    {
        // TCI is set to NaN rather than recomputed, so an empty result set shows no imbalance
        // value.
        ActualResult.Results.Clear();
        ActualResult.TCI = double.NaN;
    }

    public void ClearResults(string phaseFrom, string phaseTo)
    {
        List<string> phaseCombinations = new List<string>();
        // A phaseTo of "*" clears every combination MbHelpers builds from phaseFrom for this
        // transformer; any other value clears just the single pair.
        if (phaseTo == "*")
        {
            phaseCombinations.AddRange(MbHelpers.CreatePhaseCombinations(phaseFrom, Transformer));
        }
        else
        {
            phaseCombinations.Add(MbHelpers.CreatePhaseCombination(phaseFrom, phaseTo));
        }

        foreach (string phaseCombination in phaseCombinations)
        {
            ActualResult.Results.Remove(phaseCombination);
        }
        // The TCI is recomputed so it matches the combinations that are left.
        UpdateImbalance();
    }

    public override ResultViews GetResults()
    {
        // The graph view comes first, then two tables built from the same rows that differ only in
        // the absoluteValues parameter.
        ResultViews resultViews = new ResultViews
        {
            Views =
            {
                GetGraphView(ResultViewGraph),
                GetTableView(ResultViewTable, absoluteValue: false),
                GetTableView(ResultViewAbsoluteTable, absoluteValue: true),
            },
        };
        return resultViews;
    }

    private ResultView GetTableView(string name, bool absoluteValue)
    {
        MbTableData tableData = new MbTableData
        {
            TCI = ActualResult.TCI,
        };
        // Rows are enumerated on each call, so every view is a snapshot of ActualResult at that
        // moment.
        tableData.Rows.AddRange(MbHelpers.EnumerateTableRows(ActualResult));

        ResultView tableView = new ResultView(name, isGraphView: false)
        {
            Parameters =
            {
                ["absoluteValues"] = absoluteValue,
            },
            TableData = tableData,
        };
        return tableView;
    }

    private ResultView GetGraphView(string name)
    {
        // MbGraph receives the provider itself and reads ActualResult and Settings directly.
        ResultView graphView = new ResultView(name, isGraphView: true)
        {
            GraphData = MbGraph.CreateReportGraphData(this),
        };
        return graphView;
    }

    public override int GetCompletedTestCount()
    {
        return MbHelpers.GetCompletedTestCount(ActualResult);
    }

    public override DateTimeOffset? GetLastResultTimestamp() => MbHelpers.GetLastResultTimestamp(ActualResult);

    public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos)
    {
        return new MbReport(this, windingInfos);
    }

    public override void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters)
    {
        // The base override prints with no view parameters.
        ThermalPrint(printer, printParameters, null);
    }

    public void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters, MbPrintViewParameters? viewParameters)
    {
        // The printer object is given this provider, so it prints the results current when Print
        // runs.
        PrintingThermalMB printing = new PrintingThermalMB(printer, this, printParameters, viewParameters);
        printing.Print();
    }
        
    public MbViewResultsDto CreateViewResults()
    {
        MbViewResultsDto viewResultsDto = new MbViewResultsDto
        {
            TCI = ActualResult.TCI,
        };
        viewResultsDto.Results.AddRange(MbHelpers.EnumerateTableRows(ActualResult));
        return viewResultsDto;
    }

    /// <summary>
    /// IsTestRunning follows phaseTo alone: for example, an empty phaseTo gives false and "B" gives
    /// true.
    /// </summary>
    public MbMeasurementResultDto CreatePhaseMeasurementResult(string phase, string phaseTo)
    {
        return new MbMeasurementResultDto(MbHelpers.ConvertToTableRow(ActualResult, phase))
        {
            TCI = ActualResult.TCI,
            ActuallyMeasuredPhaseTo = phaseTo,
            IsTestRunning = !string.IsNullOrEmpty(phaseTo),
        };
    }

    public void UpdateImbalance()
    {
        // Code that changes Results must call this to keep the TCI consistent;
        // ClearResults(string, string) does so.
        ActualResult.TCI = MbHelpers.CalculateMagneticImbalance(ActualResult);
    }

    protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
    {
        // The base header lines are written first, followed by voltage, frequency and TCI in that
        // order.
        base.CsvWriteInspectionHeader(writer, csvSeparator);
        CsvWriteHeaderLine(writer, csvSeparator, "Test Voltage [V]", FormatHelpers.DoubleToString(Settings.Voltage));
        CsvWriteHeaderLine(writer, csvSeparator, "Test Frequency [Hz]", FormatHelpers.DoubleToString(Settings.Frequency));
        CsvWriteHeaderLine(writer, csvSeparator, "TCI [%]", FormatHelpers.PercentToString(ActualResult.TCI));
    }

    protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteResults(writer, csvSeparator);

        // These eight headers match the eight values written for each row, with indices 0, 1 and 2
        // of each array written under the A, B and C columns.
        string[] tableLine = new string[] {
            "Phase",
            "ITest [A]",
            "-> A [%]", "-> B [%]", "-> C [%]",
            "-> A [V]", "-> B [V]", "-> C [V]"
        };
        CsvWriteTableLine(writer, csvSeparator, tableLine);

        IEnumerable<MbTableRow> tableRows = MbHelpers.EnumerateTableRows(ActualResult);
        foreach (MbTableRow tableRow in tableRows)
        {
            // Each row must carry at least three entries in VoltageRelatives and in Voltages, or
            // the indexing throws.
            List<string> tableValues = new List<string>
            {
                tableRow.Phase,
                FormatHelpers.DoubleToString(tableRow.ITest),
                FormatHelpers.PercentToString(tableRow.VoltageRelatives[0]),
                FormatHelpers.PercentToString(tableRow.VoltageRelatives[1]),
                FormatHelpers.PercentToString(tableRow.VoltageRelatives[2]),
                FormatHelpers.DoubleToString(tableRow.Voltages[0]),
                FormatHelpers.DoubleToString(tableRow.Voltages[1]),
                FormatHelpers.DoubleToString(tableRow.Voltages[2]),
            };
            CsvWriteTableLine(writer, csvSeparator, tableValues);
        }
    }
}
