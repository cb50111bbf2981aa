/*
 * Prints a winding resistance measurement on a thermal printer. Print_Results asks the
 * WrResultProvider for the side results chosen by the optional view parameters and builds the
 * table rows of each. It drops sides without rows, then writes the measurement header once,
 * followed by a heading and an optional five-column table per side. Whether the rows show measured
 * or temperature-corrected values is decided once in the constructor and held in _printCorrected.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Properties;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.Service.Models;
using static Peldetix.Device.Driver.DrabeDex.Devices.DrabeDexFormatter;

namespace Peldetix.MeasurementMethod.WindingResistance.Report
{
    /// <summary>
    /// Thermal-printer report of a winding resistance measurement: header, then per printed side
    /// result a table of tap, phase, measured (or corrected) resistance and deviation.
    /// </summary>
    internal class PrintingThermalWR : PrintingThermalBase
    {
        private readonly WrResultProvider _resultProvider;
        private readonly WrPrintViewParameters? _viewParameters;
        private readonly bool _printCorrected;

        /// <summary>
        /// Column widths 4 + 3 + 11 + 8 + 6 add up to 32 characters.
        /// </summary>
        private readonly PrintTableColumn tblTap = new("Tap", 4, TextHorAlign.Center);
        private readonly PrintTableColumn tblPhase = new("Ph", 3, TextHorAlign.Center);
        private readonly PrintTableColumn tblR = new("R[Ω]", 11, TextHorAlign.Center);
        private readonly PrintTableColumn tblDev = new("Dev[%]", 8, TextHorAlign.Center);
        private readonly PrintTableColumn tblTemp = new("T[" + TemperatureUnit + "]", 6, TextHorAlign.Center);
        private readonly PrintTable _table;

        public PrintingThermalWR(IPrinter printer, WrResultProvider resultProvider, ThermalPrintParameters printParameters, WrPrintViewParameters? viewParameters)
            : base(printer, resultProvider, printParameters)
        {
            _resultProvider = resultProvider;
            _viewParameters = viewParameters;
            // Corrected values are printed only when the provider has temperatures enabled and the
            // "wrPrintCorrected" print parameter is true; a missing parameter counts as false.
            _printCorrected = resultProvider.AreTemperaturesEnabled && printParameters.Parameters.GetOrDefault("wrPrintCorrected", defaultValue: false);
            _table = new PrintTable(tblTap, tblPhase, tblR, tblDev, tblTemp);
        }

        /// <summary>
        /// Read through the provider on each access rather than copied at construction.
        /// </summary>
        public WrMethodSettings Settings => _resultProvider.MeasurementMethod.Settings;

        protected override List<string> GetAllPrintGraphs()
        {
            return WrConstants.AllReportGraphs.ToList();
        }

        protected override void Print_Results()
        {
            // Any PrintEmptyResults value other than No skips empty results, so empty rows are
            // printed only for No.
            bool skipEmptyResults = Parameters.PrintEmptyResults != PrintingSkipEmptyResults.No;
            // Each side's rows are enumerated once into a list, and sides with no rows are
            // dropped, so rows[0] below always exists.
            var sides = _resultProvider.EnumeratePrintViewSideResults(_viewParameters)
                .Select(x => (side: x, rows: _resultProvider.EnumerateResults(x, skipEmptyResults).ToList()))
                .Where(x => x.rows.Count > 0)
                .ToList();

            // Nothing is printed, not even the header, without a result row.
            if (sides.Count == 0)
            {
                return;
            }

            PrintMeasurementHeader(ResThermalPrinter.PrtRep_Thermal_WindingResistance);
            PrintFontSize_32char_line();
            // Trim removes padding from the formatted reference temperature before it goes into
            // the header line.
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_WR_TempRef, FormatHelpers.FormatTemperatureWithUnit(Trafo.ReferenceTemperature).Trim());
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_WR_TempActive, TemperatureHelpers.FormatEnabledTemperatureProbes(Settings.TemperatureSettings, "/"));
            Printer.NL();

            foreach (var (side, rows) in sides)
            {
                PrintFontSize_32char_line();
                // The side heading takes winding and connection text from the first row only, e.g.
                // an H side with winding index 0 prints the H label, GetPrimSecTert(0) and the
                // row's connection text in brackets.
                Printer.Write($"{(side.IsHSide ? ResThermalPrinter.PrtRep_Thermal_WRH : ResThermalPrinter.PrtRep_Thermal_WRX)} {GetPrimSecTert(rows[0].WindingIndex)} ({rows[0].ConnectionText})");
                Printer.NL();
                if (_printCorrected)
                {
                    Printer.Write(ResThermalPrinter.PrtRep_Thermal_ValuesCorrectedToTemp);
                    Printer.NL();
                }

                // When PrintResults is No, each side still gets its heading and the
                // corrected-values line, but no table.
                if (Parameters.PrintResults != PrintingResults.No)
                {
                    PrintFontSize_42char_line();
                    _table.WriteTableHeader(Printer);
                    foreach (WrTableRow row in rows)
                    {
                        // Each cell follows _printCorrected. Corrected mode prints
                        // CorrectedResistance, CorrectedPhDeviation and the transformer's
                        // reference temperature, because the values are corrected to that
                        // temperature. Otherwise it prints the measured resistance, deviation and
                        // the row's CalculatedTemperature.
                        _table.WriteTableRow(Printer, new[]
                        {
                            row.TapLabel,
                            row.Phase,
                            FormatHelpers.DoubleToString(_printCorrected ? row.CorrectedResistance : row.ActualResistance),
                            FormatHelpers.PercentToString(_printCorrected ? row.CorrectedPhDeviation : row.ActualPhDeviation),
                            FormatHelpers.TemperatureToString(_printCorrected ? Trafo.ReferenceTemperature : row.CalculatedTemperature)
                        });
                    }
                }

                Printer.NL();
            }
        }
    }
}
