/*
 * Prints demagnetization results on a thermal printer by overriding the graph list and results
 * section of PrintingThermalBase. The base calls Print_Results, which prints a title header when
 * the table or graph is requested, then the result block when the print-results parameter is
 * Normal. Settings and the latest result are read from a DemagResultProvider through Method and
 * Result.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.Dtos;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Properties;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.MeasurementMethod.Demagnetization.Report
{
    /// <summary>
    /// Thermal printout for demagnetization results; the digital block is printed only when results
    /// are requested in digital form.
    /// </summary>
    internal class PrintingThermalDM : PrintingThermalBase
    {
        /// <summary>
        /// Kept as DemagResultProvider so demag-specific calls such as GetNormalizedPhaseInfo are
        /// reachable; the base receives the same instance.
        /// </summary>
        private readonly DemagResultProvider _resultProvider;

        public DemagMethodModel Method => _resultProvider.MeasurementMethod;
        public DemagResultsModel Result => _resultProvider.ActualResult;


        public PrintingThermalDM(IPrinter printer, DemagResultProvider resultProvider, ThermalPrintParameters printParameters)
            : base(printer, resultProvider, printParameters)
        {
            _resultProvider = resultProvider;
        }

        /// <summary>
        /// ToList returns a new list, so changes made by the caller do not touch
        /// DemagConstants.AllReportGraphs.
        /// </summary>
        protected override List<string> GetAllPrintGraphs()
        {
            return DemagConstants.AllReportGraphs.ToList();
        }

        protected override void Print_Results()
        {
            // The header is printed when either the table or the graph is requested.
            if (PrtTable || PrtGraph)
            {
                PrintMeasurementHeader();
            }
            if (Parameters.PrintResults == PrintingResults.Normal)
            {
                Print_DM_Results();
                // The blank line is printed even when Print_DM_Results returns early for a missing
                // result.
                Printer.NL();
            }
        }


        #region Results_DM


        private void PrintMeasurementHeader()
        {
            PrintMeasurementHeader(ResThermalPrinter.PrtRep_Thermal_Title_DM);
        }

        private void Print_DM_Results()
        {
            // Nothing past the header is printed when there is no result.
            if (Result.LastResult == null)
            {
                return;
            }

            var item = Result.LastResult;
            // Supplies the phase and high-side connection shown together in the phase line.
            var phaseInfo = _resultProvider.GetNormalizedPhaseInfo();

            PrintFontSize_32char_line();
            // TrimStart removes any leading whitespace the formatter produced before the value is
            // placed in the line.
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_DM_IStart, DemagHelpers.FormatStartCurrent(Method.Settings.StartCurrent).TrimStart());
            // Shows progress as current over total, so cycle 3 of 10 prints "3/10".
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_DM_Steps, $"{item.CycleNr}/{item.TotalCycles}");
            Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_DM_Phase, $"{phaseInfo.Phase}: {phaseInfo.HSideConnection}");
            Printer.NL();
            // Flux values are printed only when the table is requested; start current, steps and
            // phase always are.
            if (PrtTable)
            {
                PrintFontSize_32char_line();
                Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_DM_MaxFlux, DemagHelpers.FormatFlux(item.MaximalFlux).TrimStart());
                Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_DM_MaxRFlux, DemagHelpers.FormatFlux(item.MaximalRemanentFlux).TrimStart());
                // Initial and final remanence use the percent formatter, while the two maximum
                // values above use the plain flux formatter.
                Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_DM_InitialRem, DemagHelpers.FormatFluxPercent(item.InitialRemanentFlux).TrimStart());
                Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_DM_EndRem, DemagHelpers.FormatFluxPercent(item.FinalRemanentFlux).TrimStart());
            }
        }
        #endregion Results_DM
    }
}
