/*
 * Prints heat-run results on a thermal printer. Print_Results does nothing unless table or graph
 * printing is on. Otherwise it prints each switched-on side, H side first. Each side gets a title
 * line, a header with phase, tap and test current, and the side's analysis values. When table
 * printing is on, a five-column table of that side's rows follows; the selected graphs come after
 * it. The view rows are loaded once, lazily, and shared by both sides.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.MeasurementMethod.Properties;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.Dtos;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace Peldetix.MeasurementMethod.HeatRunTest.Report;

internal class PrintingThermalHrt : PrintingThermalBase
{
    /// <summary>
    /// Columns in order: elapsed time, resistance, measured winding temperature, estimated winding
    /// temperature and oil temperature.
    /// </summary>
    private readonly PrintTable _tableHRT;
    private readonly HrtResultProvider _resultProvider;

    public HrtMethodModel Method => _resultProvider.MeasurementMethod;
    public HrtResultsModel Result => _resultProvider.ActualResult;

    #region HRT Table column declaration 

    /// <summary>
    /// Field initializers run before the constructor body, so these columns already exist when
    /// _tableHRT is built from them.
    /// </summary>
    private readonly PrintTableColumn tblTime = new PrintTableColumn("Time", 6, TextHorAlign.Center);
    private readonly PrintTableColumn tblWid = new PrintTableColumn("R [Ω]", 9, TextHorAlign.Right);
    private readonly PrintTableColumn tblTempM = new PrintTableColumn($"θwm[{DrabeDexFormatter.TemperatureUnit}]", 9, TextHorAlign.Right);
    private readonly PrintTableColumn tblTempE = new PrintTableColumn($"θw[{DrabeDexFormatter.TemperatureUnit}]", 9, TextHorAlign.Right);
    private readonly PrintTableColumn tblTempOil = new PrintTableColumn($"θom[{DrabeDexFormatter.TemperatureUnit}]", 9, TextHorAlign.Right);

    #endregion

    public PrintingThermalHrt(
        IPrinter printer,
        HrtResultProvider resultProvider,
        ThermalPrintParameters printParameters) : base(printer, resultProvider, printParameters)
    {
        // The column order here must match the order of the value array written in
        // PrintResultsData.
        _tableHRT = new PrintTable(new[] { tblTime, tblWid, tblTempM, tblTempE, tblTempOil });
        _resultProvider = resultProvider;
    }

    /// <summary>
    /// The full graph list used when no explicit selection is given.
    /// </summary>
    protected override List<string> GetAllPrintGraphs()
    {
        return HrtConstants.AllReportGraphs.ToList();
    }

    protected override void Print_Results()
    {
        if (PrtTable || PrtGraph)
        {
            // The rows are loaded at most once, and only if a side's table or graph actually reads
            // Value. LazyThreadSafetyMode.None means Value must not be read from several threads
            // at once.
            var extendedResults = new Lazy<List<HrtResultExtended>>(() => _resultProvider.EnumerateViewResults().ToList(), LazyThreadSafetyMode.None);

            if (Method.Settings.Connection.IsHSideOn)
            {
                PrintWinding(true, extendedResults);
            }

            if (Method.Settings.Connection.IsXSideOn)
            {
                PrintWinding(false, extendedResults);
            }
        }
    }

    private void PrintMeasurementHeader(int windingIndex)
    {
        // Builds the title from the HRT title text, the primary/secondary/tertiary label and the
        // winding displacement. The flag passed to GetWindingAndPhaseDisplacement is true only for
        // winding index 0.
        var displacement = Trafo.Windings[windingIndex].GetWindingAndPhaseDisplacement(windingIndex == 0);
        var line = $"{ResThermalPrinter.PrtRep_Thermal_Title_HRT} {GetPrimSecTert(windingIndex)} {displacement}";

        PrintMeasurementHeader(line);
    }

    private void PrintWinding(bool printHSide, Lazy<List<HrtResultExtended>> extendedResults)
    {
        // Title first, then the side header, which also prints the analysis values and the table
        // column header.
        PrintMeasurementHeader(printHSide ? HSideWindingIndex : XSideWindingIndex);
        PrintResultsHeader(printHSide);

        if (PrtTable)
        {
            // Builds this side's table rows from the shared list, so both sides reuse one
            // enumeration of the view results.
            foreach (var result in _resultProvider.EnumerateSideResults(printHSide, extendedResults.Value))
            {
                PrintResultsData(result);
            }
            // A blank line separates the table from the graphs that follow.
            Printer.NL();
        }
        // Graph output depends only on membership in PrintGraphs, with the analysis graph printed
        // before the interval graph.
        if (PrintGraphs.Contains(HrtConstants.GraphAnalysis))
        {
            var graphData = HrtGraph.CreatePrintAnalysisGraphData(_resultProvider, extendedResults.Value, printHSide);
            PrintGraph(graphData);
        }
        if (PrintGraphs.Contains(HrtConstants.GraphInterval))
        {
            var graphData = HrtGraph.CreatePrintGraphData(_resultProvider, extendedResults.Value, printHSide);
            PrintGraph(graphData);
        }
    }

    private void PrintResultsHeader(bool printHSide)
    {
        // Created on each call, so when both sides print, the header is built twice.
        HrtViewHeader viewHeader = _resultProvider.CreateViewHeader();

        if (printHSide)
        {
            // Both branches use the same label "R". They differ only in the side's connection, tap
            // label and test current.
            var windingName = "R";
            Fmt_TrafoHeaderLine5(windingName,
                $"{viewHeader.PhaseInfo.Phase}:{viewHeader.PhaseInfo.HSideConnection}, " +
                $"Tap {viewHeader.HSideTap?.Label} " +
                $"{HrtFormatHelpers.FormatterITest.Format(Method.Settings.HSideCurrent)}");
        }
        else
        {
            var windingName = "R";
            Fmt_TrafoHeaderLine5(windingName,
                $"{viewHeader.PhaseInfo.Phase}:{viewHeader.PhaseInfo.XSideConnection}, " +
                $"Tap {viewHeader.XSideTap?.Label} " +
                $"{HrtFormatHelpers.FormatterITest.Format(Method.Settings.XSideCurrent)}");
        }

        Printer.NL();
        // The analysis values always print, even when table printing is off.
        PrintAnalysisResult(printHSide);

        // The table column header is printed only when the table itself will be printed.
        if (PrtTable)
        {
            PrintFontSize_42char_line();
            _tableHRT.WriteTableHeader(Printer);
        }
    }

    private void PrintAnalysisResult(bool printHSide)
    {
        // Null when the result has no analysis or lacks this side's analysis. The nullable chains
        // then pass null to the formatters.
        HrtResultSideAnalysis? analysisResult = printHSide ? Result.AnalysisResult?.HSideAnalysisResult : Result.AnalysisResult?.XSideAnalysisResult;

        // The two temperature lines are indented by two spaces; the thermal time line is not.
        Fmt_TrafoHeaderLine5("B", "  " + (analysisResult?.DeltaTemperature).FormatTemperatureWithUnit());
        Fmt_TrafoHeaderLine5("θw0", "  " + (analysisResult?.EstimatedWindingStartTemperature).FormatTemperatureWithUnit());
        Fmt_TrafoHeaderLine5("Tw", (analysisResult?.WindingThermalTime)
            .FormatOrEmpty(HrtFormatHelpers.FormatterWindingThermalTime, "v u"));

        Printer.NL();
    }

    private void PrintResultsData(HrtTableRow result)
    {
        // Each value goes through FormatOrEmpty, and the five strings are written in the same
        // order as the table columns.
        string? timestampString = result.ElapsedSeconds
            .FormatOrEmpty(HrtFormatHelpers.FormatterRelativeTime, "vp");
        string? resistanceString = result.ActualResistance
            .FormatOrEmpty(HrtFormatHelpers.FormatterResistance, "vp");
        string? windingTempString = result.WindingTemperature
            .FormatOrEmpty(HrtFormatHelpers.FormatterTemperature, "v");
        string? estWindingTempString = result.EstimatedWindingTemperature
            .FormatOrEmpty(HrtFormatHelpers.FormatterTemperature, "v");
        string? oilTempString = result.OilTemperature
            .FormatOrEmpty(HrtFormatHelpers.FormatterTemperature, "v");

        _tableHRT.WriteTableRow(Printer, new string[] { timestampString, resistanceString, windingTempString, estWindingTempString, oilTempString });
    }

    private void PrintGraph(GraphData data)
    {
        string graphLabel = data.Title;
        Printer.NL();
        PrintFontSizeTitleGraph();
        Printer.Write(graphLabel);
        // Rendered at 640 by 384 pixels and printed rotated 180 degrees. The graph object is
        // disposed after its bitmap has been written.
        using (var graph = new PrintingThermalGraphHrt(this, data, 640, 384))
        {
            Bitmap bitmap = graph.GetBitMap();
            Printer.WriteBitmap(bitmap, BitmapScale.OriginalSize, BitmapRotation.Rotate180);
        }
        Printer.NL();
    }
}
