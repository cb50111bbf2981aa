/*
 * Prints DRM results on a thermal printer in one of two modes, chosen by whether view parameters
 * were supplied. With them, it prints a summary of one transition plus an optional graph. Without
 * them, it prints compact tap-changer and motor tables over every row that has a timestamp.
 * Print_Results is the entry point: it is gated by the base flags PrtTable and PrtGraph, and it
 * always prints the measurement header and the settings header first. The column fields are
 * combined into two PrintTable instances in the constructor, and the tap and phase columns are
 * shared by both tables.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DrmTableRow = Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos.DrmTableRow;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;

internal class PrintingThermalDrm : PrintingThermalBase
{
    private readonly PrintTable TableDRM;
    private readonly PrintTable TableMotor;
    /// <summary>
    /// Column widths add up to 42 in both tables: 9+3+7+8+8+7 for the DRM table and 9+3+7+7+8+8 for
    /// the motor table. This matches the 42-character line font selected before each table header.
    /// </summary>
    private readonly PrintTableColumn tblTap = new("Taps", 9, TextHorAlign.Center);
    private readonly PrintTableColumn tblPhase = new("Ph", 3, TextHorAlign.Left);
    private readonly PrintTableColumn tblTimeMs = new("T[ms]", 7, TextHorAlign.Left);
    private readonly PrintTableColumn tblIDrop = new("IDrop[%]", 8, TextHorAlign.Left);
    private readonly PrintTableColumn tblSlope = new("Slp[A/s]", 8, TextHorAlign.Left);
    private readonly PrintTableColumn tblITest = new("I[A]", 7, TextHorAlign.Left);
    private readonly PrintTableColumn tblTime = new("T[s]", 7, TextHorAlign.Left);
    private readonly PrintTableColumn tblInrush = new("Inr[A]", 7, TextHorAlign.Left);
    private readonly PrintTableColumn tblAcycle = new("MCI[Ac]", 8, TextHorAlign.Left);
    private readonly PrintTableColumn tblAsec = new("MCI[As]", 8, TextHorAlign.Left);
    private readonly DrmResultProvider _resultProvider;
    private readonly DrmPrintViewParameters _viewParameters;
    private readonly bool _printDrmTable;
    private readonly bool _printMotorTable;

    public DrmMethodModel Method => _resultProvider.MeasurementMethod;

    public DrmResultsModel Result => _resultProvider.ActualResult;

    public PrintingThermalDrm(IPrinter printer, DrmResultProvider resultProvider, ThermalPrintParameters printParameters, DrmPrintViewParameters viewParameters)
        : base(printer, resultProvider, printParameters)
    {
        _resultProvider = resultProvider;
        _viewParameters = viewParameters;

        // Print Parameters
        _printDrmTable = printParameters.Parameters.GetOrDefault("drmPrintDrmTable", true);
        // Without explicit parameters the DRM table prints and the motor table does not.
        _printMotorTable = printParameters.Parameters.GetOrDefault("drmPrintMotorTable", false);
        // The motor table is forced off when motor current was not measured, even if the print
        // parameter asks for it.
        _printMotorTable &= Method.Settings.TcMeasureMotorCurrent;

        // Columns are passed in the same order that Print_DRM_Results_data and
        // Print_Motor_Results_data pass their values to WriteTableRow.
        TableDRM = new PrintTable(tblTap, tblPhase, tblTimeMs, tblIDrop, tblSlope, tblITest);
        TableMotor = new PrintTable(tblTap, tblPhase, tblTime, tblInrush, tblAcycle, tblAsec);
    }

    protected override List<string> GetAllPrintGraphs()
    {
        return [];
    }

    /// <inheritdoc/>
    protected override void Print_Results()
    {
        // Nothing at all is printed unless table or graph printing is enabled.
        if (PrtTable || PrtGraph)
        {
            PrintMeasurementHeader();
            Print_DRM_Results_Header();
            // View parameters switch the printout to the single-transition mode, and the result
            // tables are then not printed.
            if (_viewParameters != null)
            {
                PrintTransitionTitle();
                Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DM_Phase, _viewParameters.Phase);

                // Fetches the summaries and the graph data for the chosen view, phase and tap
                // pair. Either summary may be null, and the print helpers below then skip it.
                var results = _resultProvider.CreateGraphResults(_viewParameters.CurrentView, _viewParameters.Phase, _viewParameters.FromTapIndex, _viewParameters.ToTapIndex);
                PrintDrmSummary(results.SummaryDrm);
                PrintMotorSummary(results.SummaryMotor);

                // The graph prints only when "DRM-GraphMeasurementView" is among the print graphs
                // and its data is non-empty.
                if (PrintGraphs.Contains("DRM-GraphMeasurementView"))
                {
                    if (!results.GraphData.IsEmpty)
                    {
                        Print_DRM(results.GraphData);
                    }
                }
            }
            else
            {
                // Tables are skipped when no test has completed, so not even the table headers
                // appear.
                if (_resultProvider.GetCompletedTestCount() > 0)
                {
                    if (_printDrmTable)
                    {
                        PrintDrmResultsTable();
                        if (_printMotorTable)
                        {
                            // A blank line separates the two tables, but only when both of them
                            // are printed.
                            Printer.NL();
                        }
                    }

                    if (_printMotorTable)
                    {
                        PrintMotorResultsTable();
                    }
                }
            }
        }
    }

    private void PrintMeasurementHeader()
    {
        PrintMeasurementHeader(Properties.ResThermalPrinter.PrtRep_Thermal_Title_DRM);
    }

    private void PrintDrmResultsTable()
    {
        // Print tap changer results
        PrintFontSize_42char_line();
        TableDRM.WriteTableHeader(Printer);
        // Rows without a timestamp are left out. The enumeration is called without an argument
        // here, unlike DrmReport, which passes skipEmptyResults.
        foreach (DrmTableRow result in _resultProvider.EnumerateTableResults().Where(x => x.Timestamp.HasValue))
        {
            Print_DRM_Results_data(result);
        }
    }

    private void PrintMotorResultsTable()
    {
        // Print motor results
        PrintFontSize_42char_line();
        TableMotor.WriteTableHeader(Printer);
        foreach (DrmTableRow result in _resultProvider.EnumerateTableResults().Where(x => x.Timestamp.HasValue))
        {
            Print_Motor_Results_data(result);
        }
    }

    /// <summary>
    /// Prints the transition title in the graph title font, followed by a newline. With no view
    /// parameters the title is an empty string.
    /// </summary>
    private void PrintTransitionTitle()
    {
        string title = GetTransitionTitle();
        PrintFontSizeTitleGraph();
        Printer.Write(title);
        Printer.NL();
    }

    private void PrintDrmSummary(SummaryDrm summary)
    {
        // A null summary prints nothing, not even the trailing blank line.
        if (summary == null)
        {
            return;
        }

        // Every value in the summary uses the largest FieldLen among the five formatters. For
        // example, field lengths 6, 7 and 9 give 9 for all five FormatWithUnit calls, so the
        // values share one width.
        int maxLength = GetMaxLength(DrmFormatHelpers.FormatDrmCurrentDrop, DrmFormatHelpers.FormatFastTimeMs, DrmFormatHelpers.FormatDrmSlope, DrmFormatHelpers.FormatDrmSlopePercentage, DrmFormatHelpers.FormatDrmITest);
        string currentDrop = FormatValue(summary.DrmCurrentDrop, DrmFormatHelpers.FormatDrmCurrentDrop, maxLength);
        string fastTime = FormatValue(summary.DrmTotalTime, DrmFormatHelpers.FormatFastTimeMs, maxLength);
        string slope = FormatValue(summary.DrmSlope, DrmFormatHelpers.FormatDrmSlope, maxLength);
        string slopePercentage = FormatValue(summary.DrmSlopePercentagePerMs, DrmFormatHelpers.FormatDrmSlopePercentage, maxLength);
        string iTest = FormatValue(summary.DrmITest, DrmFormatHelpers.FormatDrmITest, maxLength);

        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Idrop, currentDrop);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Tdrm, fastTime);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Slope, slope);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Slope, slopePercentage);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_ITest, iTest);
        Printer.NL();
    }

    /// <summary>
    /// LINQ Max throws on an empty sequence, so callers must pass at least one formatter. Both
    /// callers here pass four or five.
    /// </summary>
    private int GetMaxLength(params Formater2[] formaters)
    {
        return formaters.Max(x => x.FmtGrp.FieldLen);
    }

    private string FormatValue(double? value, Formater2 formater, int valueLength)
    {
        // Wraps FormatOrEmpty so that the value is formatted with its unit at the given common
        // length.
        return FormatHelpers.FormatOrEmpty(value, x => formater.FormatWithUnit(x, valueLength));
    }

    private void PrintMotorSummary(SummaryMotor summary)
    {
        if (summary == null)
        {
            return;
        }

        // Four formatters set the width for five lines, because FormatSlowTime serves both the
        // motor total time and the delay time.
        int maxLength = GetMaxLength(DrmFormatHelpers.FormatMotorInrushCurrent, DrmFormatHelpers.FormatSlowTime, DrmFormatHelpers.FormatMotorAcycle, DrmFormatHelpers.FormatMotorAsec);
        string motorInrush = FormatValue(summary.MotorInrushCurrent, DrmFormatHelpers.FormatMotorInrushCurrent, maxLength);
        string slowTime = FormatValue(summary.MotorTotalTime, DrmFormatHelpers.FormatSlowTime, maxLength);
        string motorAcycle = FormatValue(summary.MotorMciAcycle, DrmFormatHelpers.FormatMotorAcycle, maxLength);
        string motorAsec = FormatValue(summary.MotorMciAsec, DrmFormatHelpers.FormatMotorAsec, maxLength);
        string motorDelayTime = FormatValue(summary.MotorDrmDelayTime, DrmFormatHelpers.FormatSlowTime, maxLength);

        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Motor_Inrush, motorInrush);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Motor_TMotor, slowTime);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Motor_ACycle, motorAcycle);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Motor_ASec, motorAsec);
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Motor_TDelay, motorDelayTime);
        Printer.NL();
    }

    #region header

    private void Print_DRM_Results_Header()
    {
        // The winding index comes from the provider rather than from the settings flag that
        // DrmReport reads.
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Settings_Side, _resultProvider.GetWindingIndex().WindingIndexToLongString());
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Settings_Connection, Method.Settings.UsePhaseNeutralConnection.ConnectionToString());
        Fmt_TrafoHeaderLine6(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Settings_TestCurrent, $"{Method.Settings.TestCurrent} A");
        Printer.NL();
    }

    #endregion

    #region DRM drawing

    private void Print_DRM_Results_data(DrmTableRow result)
    {
        string phase = result.Phase;
        // The taps cell reads "from->to", for example "3" and "4" give "3->4", inside the
        // 9-character Taps column.
        string taps = result.FromTapLabel + "->" + result.ToTapLabel;
        string fastTime = FormatHelpers.FormatOrEmpty(result.DrmTotalTime, value => DrmFormatHelpers.FormatFastTimeMs.Format(value, "v"));
        string transformerInrush = FormatHelpers.FormatOrEmpty(result.DrmCurrentDrop, value => DrmFormatHelpers.FormatDrmCurrentDrop.Format(value, "v"));
        string drmSlope = FormatHelpers.FormatOrEmpty(result.DrmSlope, value => DrmFormatHelpers.FormatDrmSlope.Format(value, "vp"));
        string drmITest = FormatHelpers.FormatOrEmpty(result.DrmITest, value => DrmFormatHelpers.FormatDrmITest.Format(value, "vp"));
        // Arguments follow the TableDRM column order: taps, phase, time, current drop, slope, test
        // current.
        TableDRM.WriteTableRow(Printer, taps, phase, fastTime, transformerInrush, drmSlope, drmITest);
    }

    #endregion

    #region MOTOR drawing

    private void Print_Motor_Results_data(DrmTableRow result)
    {
        string phase = result.Phase;
        string taps = result.FromTapLabel + "->" + result.ToTapLabel;
        string slowTime = FormatHelpers.FormatOrEmpty(result.MotorTotalTime, value => DrmFormatHelpers.FormatSlowTime.Format(value, "v"));
        string motorInrush = FormatHelpers.FormatOrEmpty(result.MotorInrushCurrent, value => DrmFormatHelpers.FormatMotorInrushCurrent.Format(value, "vp"));
        string motorAcycle = FormatHelpers.FormatOrEmpty(result.MotorMciAcycle, value => DrmFormatHelpers.FormatMotorAcycle.Format(value, "vp"));
        string motorAsec = FormatHelpers.FormatOrEmpty(result.MotorMciAsec, value => DrmFormatHelpers.FormatMotorAsec.Format(value, "vp"));

        // Arguments follow the TableMotor column order: taps, phase, time, inrush, MCI per cycle,
        // MCI per second.
        TableMotor.WriteTableRow(Printer, taps, phase, slowTime, motorInrush, motorAcycle, motorAsec);
    }

    #endregion

    #region DATA of graph

    /// <summary>
    /// Prints a blank line, the graph title and then the graph rendered at 640 by 384 as a bitmap.
    /// Empty graph data prints nothing.
    /// </summary>
    public void Print_DRM(GraphData graphData)
    {
        if (graphData.IsEmpty)
        {
            return;
        }

        Printer.NL();
        PrintFontSizeTitleGraph();
        Printer.Write(graphData.Title);

        // The rendered bytes are decoded into a Bitmap from a MemoryStream. System.Drawing needs
        // that stream to stay open while the Bitmap is in use, and the nested usings dispose the
        // bitmap before the stream.
        Graph graphData1 = GraphCreator.CreateStandardThermalPrintGraph(graphData, 640, 384);
        using (MemoryStream stream = new(graphData1.Data))
        using (Bitmap bitmap = new(stream))
        {
            Printer.WriteBitmap(bitmap);
            Printer.NL();
        }
    }

    #endregion

    private string GetTransitionTitle()
    {
        string retval = string.Empty;
        if (_viewParameters != null)
        {
            // An unrecognized view leaves the view part of the title empty, but the tap transition
            // is still formatted.
            string title = _viewParameters.CurrentView switch
            {
                DrmView.Drm => Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Title_Drm,
                DrmView.Motor => Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Title_Motor,
                _ => string.Empty
            };
            int windingIndex = _resultProvider.GetWindingIndex();
            // Tap indexes are turned into display labels for the provider's winding, so the title
            // shows labels rather than raw indexes.
            string fromTap = _resultProvider.GetTapLabel(windingIndex, _viewParameters.FromTapIndex);
            string toTap = _resultProvider.GetTapLabel(windingIndex, _viewParameters.ToTapIndex);
            // The resource format string receives three arguments in this order: view title,
            // from-tap label, to-tap label.
            retval = string.Format(Properties.ResThermalPrinter.PrtRep_Thermal_DRM_Transition, title, fromTap, toTap);
        }

        return retval;
    }
}
