/*
 * Prints a turns-ratio measurement on a thermal printer. The constructor collects the result rows
 * once, and Print_Results then writes a header, one table row per result, and up to two
 * voltage-ratio graphs. Rows come from the result provider and are kept only when they have a real
 * voltage ratio. The same list drives the table and also decides whether graphs are printed. Table
 * columns are fields so that the header step can relabel the first two before the table header is
 * written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldetix.Common;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Report
{
    internal class PrintingThermalTrps : PrintingThermalBase
    {
        /// <summary>
        /// Column widths are in characters and sum to 41, which fits the 42-character line font
        /// selected before the table is written.
        /// </summary>
        private readonly PrintTableColumn tblPrim = new PrintTableColumn("P", textLen: 3, TextHorAlign.Center);
        private readonly PrintTableColumn tblSec = new PrintTableColumn("S", textLen: 3, TextHorAlign.Center);
        private readonly PrintTableColumn tblPhase = new PrintTableColumn("Ph", textLen: 3, TextHorAlign.Center);
        private readonly PrintTableColumn tblVRatio = new PrintTableColumn("VRatio", textLen: 8, TextHorAlign.Center);
        private readonly PrintTableColumn tblDev = new PrintTableColumn("Err[%]", textLen: 7, TextHorAlign.Center);
        private readonly PrintTableColumn tblItest = new PrintTableColumn("I[A]", textLen: 7, TextHorAlign.Center);
        private readonly PrintTableColumn tblAngle = new PrintTableColumn("P[°]", textLen: 7, TextHorAlign.Center);
        private readonly PrintTableColumn tblPF = new PrintTableColumn("PF", textLen: 3, TextHorAlign.Center);

        /// <summary>
        /// Built from the column fields in a fixed order; each row written to it must list its
        /// cells in that same order.
        /// </summary>
        private readonly PrintTable _tableTrps;

        private readonly TurnsRatioResultProviderBase _resultProvider;
        private readonly TrpsPrintViewParameters _viewParameters;
        private readonly List<TrpsTableRow> _results;

        /// <summary>
        /// Method settings come from the provider on each access.
        /// </summary>
        private TrpsMethodSettings Settings => _resultProvider.MethodSettings;

        public PrintingThermalTrps(
            IPrinter printer,
            TurnsRatioResultProviderBase resultProvider,
            ThermalPrintParameters printParameters,
            TrpsPrintViewParameters viewParameters)
            : base(printer, resultProvider, printParameters)
        {
            _resultProvider = resultProvider;
            _viewParameters = viewParameters;

            // The Err column comes before the current column here, so PrintResultsData must pass
            // the error before the test current.
            _tableTrps = new PrintTable(tblPrim, tblSec, tblPhase, tblVRatio, tblDev, tblItest, tblAngle, tblPF);

            bool isModeSkip = Parameters.PrintEmptyResults == PrintingSkipEmptyResults.Skip;
            // A null ratio is mapped to NaN and dropped with the real NaNs, so every kept row has
            // a numeric voltage ratio.
            _results = _resultProvider
                .EnumerateAllResults(isModeSkip, _viewParameters?.Taps, CancellationToken.None)
                .Where(x => !double.IsNaN(x.VoltageRatio ?? double.NaN))
                .ToList();
        }

        /// <summary>
        /// Returns a new list of the provider's graph names.
        /// </summary>
        protected override List<string> GetAllPrintGraphs() => _resultProvider.AllReportGraphs.ToList();

        protected override void Print_Results()
        {
            // With no usable rows, nothing at all is printed, not even the headers.
            if (_results.Count == 0)
                return;

            if (PrtTable || PrtGraph)
            {
                PrintMeasurementHeader();
                PrintResultsHeader();
            }

            // Rows are printed only in the Normal results mode; the header above may still appear
            // without them.
            if (Parameters.PrintResults == PrintingResults.Normal)
            {
                // Requires at least one phase info, since Last() throws on an empty sequence.
                var lastPhase = _resultProvider.PhaseInfos.Last().Phase; // for group print by phase
                foreach (var result in _results)
                {
                    PrintResultsData(result);

                    // for group print by phase, check if last phase
                    if (result.Phase == lastPhase)
                        Printer.Write("\u001BF\0\u0008");
                }
            }

            // A graph needs at least two points, so a single result prints the table only.
            if (_results.Count > 1)
            {
                // graph
                if (PrintGraphs.Contains(_resultProvider.GraphVoltageRatioAbsolute))
                {
                    var graphDataAbs = TrpsGraph.CreateAbsoluteGraphData(_resultProvider, forThermalPrint: true, CancellationToken.None);
                    PrintGraph(PrintingThermalGraphTrps.PrintGraphType.GraphVRabs, graphDataAbs);
                }
                if (PrintGraphs.Contains(_resultProvider.GraphVoltageRatioRelative))
                {
                    var graphDataRel = TrpsGraph.CreateRelativeGraphData(_resultProvider, forThermalPrint: true, CancellationToken.None);
                    PrintGraph(PrintingThermalGraphTrps.PrintGraphType.GraphVRrel, graphDataRel);
                }
            }
        }

        private void PrintMeasurementHeader()
        {
            // The title joins the two winding names and the transformer's phase shift, for example
            // a shift of 30 gives "30°".
            PrintMeasurementHeader($"{Properties.ResThermalPrinter.PrtRep_Thermal_Turnsratio} {GetPrimSecTert(HSideWindingIndex)}:{GetPrimSecTert(XSideWindingIndex)} {FormatHelpers.DoubleToString(_resultProvider.TransformerMethodInfo.PhaseShift)}°");
        }

        private void PrintResultsHeader()
        {
            var htaps = HSideWinding.Taps;
            var xtaps = XSideWinding.Taps;

            // The header block uses the 32-character font; the table later switches to 42
            // characters.
            PrintFontSize_32char_line();

            Fmt_TrafoHeaderLine5(Properties.ResThermalPrinter.PrtRep_Thermal_Utest, TrpsFormatHelpers.FormatterVoltage.Format(Settings.Voltage, "v") + " V");
            Fmt_TrafoHeaderLine5(Properties.ResThermalPrinter.PrtRep_Thermal_TR_Limits, TrpsFormatHelpers.FormatterError.Format(Settings.MaxError, "vp"));

            // With a tap selection, a single rated voltage per side is shown; otherwise the first
            // and last taps give a range in volts, e.g. "9000... 11000 V", or just "1000 V" when
            // there is one tap.
            if (_viewParameters?.Taps != null)
            {
                Fmt_TrafoHeaderLine5($"U{GetPrimSecTert(HSideWindingIndex).ToLower()}", TrpsFormatHelpers.FormatterTap.Format(GetTap(htaps, _viewParameters.Taps.HSideTapIndex).RatedVoltage ?? double.NaN, "v") + " V");
                Fmt_TrafoHeaderLine5($"U{GetPrimSecTert(XSideWindingIndex).ToLower()}", TrpsFormatHelpers.FormatterTap.Format(GetTap(xtaps, _viewParameters.Taps.XSideTapIndex).RatedVoltage ?? double.NaN, "v") + " V");
            }
            else
            {
                Fmt_TrafoHeaderLine5($"U{GetPrimSecTert(HSideWindingIndex).ToLower()}", TrpsFormatHelpers.FormatterTap.Format(htaps.First().RatedVoltage ?? double.NaN, "v") + (htaps.Length > 1 ? $"... {TrpsFormatHelpers.FormatterTap.Format(htaps.Last().RatedVoltage ?? double.NaN, "v")} V" : " V"));
                Fmt_TrafoHeaderLine5($"U{GetPrimSecTert(XSideWindingIndex).ToLower()}", TrpsFormatHelpers.FormatterTap.Format(xtaps.First().RatedVoltage ?? double.NaN, "v") + (xtaps.Length > 1 ? $"... {TrpsFormatHelpers.FormatterTap.Format(xtaps.Last().RatedVoltage ?? double.NaN, "v")} V" : " V"));
            }

            // Only the first letter of each winding name fits the 3-character column, so the name
            // must not be empty.
            tblPrim.Text = GetPrimSecTert(HSideWindingIndex)[..1];
            tblSec.Text = GetPrimSecTert(XSideWindingIndex)[..1];

            // One line per phase shows its H-side and X-side connections.
            foreach (var phase in _resultProvider.PhaseInfos)
                Fmt_TrafoHeaderLine5(string.Empty, value: $"{phase.Phase}: {phase.HSideConnection}:{phase.XSideConnection}");

            Printer.NL();

            PrintFontSize_42char_line();

            // Header lines are printed whenever the table or a graph is enabled, but the column
            // header only when the table is.
            if (PrtTable)
            {
                _tableTrps.WriteTableHeader(Printer);
            }
        }

        private void PrintResultsData(TrpsTableRow result)
        {
            var htapname = result.HSideTapLabel;
            var xtapname = result.XSideTapLabel;
            var phase = result.Phase;
            // Missing values become NaN before formatting, so the formatters decide how an absent
            // value is shown.
            var voltageRatio = TrpsFormatHelpers.FormatterVoltageRatio.Format(result.VoltageRatio ?? double.NaN, "vp");
            var iTest = TrpsFormatHelpers.FormatterITest.Format(result.ITest ?? double.NaN, "vp");
            var angle = TrpsFormatHelpers.FormatterAngle.Format(result.Angle ?? double.NaN, format: "v");
            var error = TrpsFormatHelpers.FormatterError.Format(result.Error ?? double.NaN, format: "v");
            // A null test result counts as failed.
            var passed = result.TestPassed == true ? "P " : "F ";

            // Cell order matches the column order of _tableTrps.
            _tableTrps.WriteTableRow(Printer, new[] { htapname, xtapname, phase, voltageRatio, error, iTest, angle, passed });
        }

        private void PrintGraph(PrintingThermalGraphTrps.PrintGraphType type, GraphData graphData)
        {
            // An unknown graph type gets an empty title, but it is still drawn.
            var title = type switch
            {
                PrintingThermalGraphTrps.PrintGraphType.GraphVRabs => Properties.ResThermalPrinter.PrtRep_Thermal_Title_VR_abs,
                PrintingThermalGraphTrps.PrintGraphType.GraphVRrel => Properties.ResThermalPrinter.PrtRep_Thermal_Title_diff,
                _ => string.Empty,
            };

            // The title shows the test voltage from the method settings.
            var voltage = FormatHelpers.DoubleToString(Settings.Voltage);

            _ = PrintFontSizeTitleGraph();
            Printer.NL();

            Printer.Write($"{title} ({string.Format(Properties.ResThermalPrinter.PrtRep_Thermal_Title_TR_Testcondition, voltage)})");
            Printer.NL();

            // The graph is rendered into a 640 by 384 bitmap, which is printed unscaled. The using
            // block disposes of the graph once the bitmap has been written.
            using (var graph = new PrintingThermalGraphTrps(this, graphData, type, 640, 384))
            {
                var bmp = graph.GetBitMap();
                Printer.WriteBitmap(bmp, BitmapScale.DotsPerBit, BitmapRotation.NoRotation);
            }

            Printer.NL();
        }
    }
}
