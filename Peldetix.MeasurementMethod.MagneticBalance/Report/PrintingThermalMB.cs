/*
 * Prints the magnetic balance part of a thermal printout through the base class, which calls
 * Print_Results. Test settings and results are read from the result provider on each access, so
 * the printout shows whatever the provider holds at print time. A single header serves both the
 * table and the graph. The table then writes one row per injected phase, choosing absolute or
 * relative values from the view parameters fixed at construction. The graph is drawn only when its
 * name is among the selected print graphs.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.MagneticBalance.DbModels;
using Peldetix.MeasurementMethod.MagneticBalance.Dtos;
using Peldetix.MeasurementMethod.Properties;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.MagneticBalance.Report;

/// <summary>
/// Thermal printout of magnetic balance results: header with test voltage, frequency and TCI, one
/// table row per injected phase with the values on A, B and C (relative, or absolute voltages when
/// the view shows voltages), then the bar graph.
/// </summary>
internal class PrintingThermalMB : PrintingThermalBase
{
    /// <summary>
    /// Header texts and widths in characters; all five columns go on the 42-character font line set
    /// just before the table header.
    /// </summary>
    private readonly PrintTableColumn tblPhase = new PrintTableColumn("Ph", textLen: 3, TextHorAlign.Center);
    private readonly PrintTableColumn tblItest = new PrintTableColumn("I[A]", textLen: 7, TextHorAlign.Center);
    private readonly PrintTableColumn tblA = new PrintTableColumn("->A", textLen: 9, TextHorAlign.Center);
    private readonly PrintTableColumn tblB = new PrintTableColumn("->B", textLen: 9, TextHorAlign.Center);
    private readonly PrintTableColumn tblC = new PrintTableColumn("->C", textLen: 9, TextHorAlign.Center);

    private readonly PrintTable _tableMb;
    private readonly MbResultProvider _resultProvider;
    /// <summary>
    /// Fixed at construction; with no view parameters, relative values are printed.
    /// </summary>
    private readonly bool _printVoltage;

    public PrintingThermalMB(IPrinter printer, MbResultProvider resultProvider, ThermalPrintParameters printParameters, MbPrintViewParameters? viewParameters)
        : base(printer, resultProvider, printParameters)
    {
        _resultProvider = resultProvider;
        _printVoltage = viewParameters?.PrintVoltage ?? false;
        _tableMb = new PrintTable(tblPhase, tblItest, tblA, tblB, tblC);
    }

    /// <summary>
    /// Both properties read the provider on each access instead of keeping a copy, so later result
    /// changes are picked up.
    /// </summary>
    private MbMethodSettings Settings => _resultProvider.Settings;

    private MbResultsModel Result => _resultProvider.ActualResult;

    protected override List<string> GetAllPrintGraphs() => MbConstants.AllReportGraphs.ToList();

    protected override void Print_Results()
    {
        // Nothing is printed before any phase pair is measured.
        if (Result.Results.Count == 0)
            return;

        // The header is shared by the table and the graph, so it is printed when either is
        // selected.
        if (PrtTable || PrtGraph)
        {
            PrintMeasurementHeader(ResThermalPrinter.PrtRep_Thermal_Title_MB);

            PrintFontSize_32char_line();
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Utest, $"{FormatHelpers.DoubleToString(Settings.Voltage)} V");
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Freq, $"{FormatHelpers.DoubleToString(Settings.Frequency)} Hz");
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_MB_TCI, MbFormatHelpers.FormatterTci.Format(Result.TCI, "vu"));
            Printer.NL();
        }

        if (PrtTable)
        {
            PrintFontSize_42char_line();
            _tableMb.WriteTableHeader(Printer);
            foreach (MbTableRow row in MbHelpers.EnumerateTableRows(Result))
            {
                PrintRow(row);
            }

            Printer.NL();
        }

        // The graph follows its name in PrintGraphs, not PrtGraph, which only governs the header
        // above; GetAllPrintGraphs supplies the one name offered.
        if (PrintGraphs.Contains(MbConstants.GraphMagneticBalance))
        {
            PrintGraph(MbGraph.CreatePrintGraphData(_resultProvider));
        }
    }

    private void PrintRow(MbTableRow row)
    {
        // Index 0 to 2 selects phase A, B or C, and the view choice picks the absolute voltage or
        // the relative value of that phase.
        string FormatValue(int index)
        {
            return _printVoltage
                ? FormatHelpers.FormatOrEmpty(row.Voltages[index], value => MbFormatHelpers.FormatterVoltage.Format(value, "v"))
                : FormatHelpers.FormatOrEmpty(row.VoltageRelatives[index], value => MbFormatHelpers.FormatterVoltageRelative.Format(value, "v"));
        }

        // ITest defaults to NaN in a row and is formatted as it stands.
        string iTest = MbFormatHelpers.FormatterITest.Format(row.ITest, "v");
        _tableMb.WriteTableRow(Printer, new[] { row.Phase, iTest, FormatValue(0), FormatValue(1), FormatValue(2) });
    }

    private void PrintGraph(GraphData graphData)
    {
        // An empty graph skips its title too, so no heading is left without a picture.
        if (graphData.IsEmpty)
            return;

        PrintFontSizeTitleGraph();
        Printer.NL();
        Printer.Write(graphData.Title);
        Printer.NL();

        // The graph is rendered at 640 by 384 and its bytes are decoded into a bitmap; the stream
        // and the bitmap are disposed once the image and the line feed are written.
        Graph graph = GraphCreator.CreateMagneticBalanceThermalPrintGraph(graphData, 640, 384);
        using (MemoryStream stream = new(graph.Data))
        using (Bitmap bitmap = new(stream))
        {
            Printer.WriteBitmap(bitmap);
            Printer.NL();
        }
    }
}
