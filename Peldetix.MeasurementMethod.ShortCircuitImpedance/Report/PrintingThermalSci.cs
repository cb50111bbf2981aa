/*
 * Prints short-circuit impedance results on a thermal printer. The constructor reads the result
 * provider's rows once and keeps only the measured ones. Print_Results then writes a heading with
 * the two winding sides, the test voltage and frequency, and one connection line per phase. It
 * finishes with a seven-column table, one line per kept row. The column objects are shared with
 * the table, so Print_Results relabels the two tap columns before it writes the table header. No
 * graphs are offered.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.Report;

/// <summary>
/// Thermal-printer report of short-circuit impedance results: a header with the test settings and
/// connections, then one table row per tap pair and phase. The test has no graphs.
/// </summary>
internal class PrintingThermalSci : PrintingThermalBase
{
    /// <summary>
    /// "P" and "S" are only initial headers; Print_Results replaces them with the first letter of
    /// the winding side names. The seven widths add up to 40 characters, and the table is printed
    /// after switching to the 42-character font.
    /// </summary>
    private readonly PrintTableColumn tblPrim = new PrintTableColumn("P", textLen: 3, TextHorAlign.Center);
    private readonly PrintTableColumn tblSec = new PrintTableColumn("S", textLen: 3, TextHorAlign.Center);
    private readonly PrintTableColumn tblPhase = new PrintTableColumn("Ph", textLen: 3, TextHorAlign.Center);
    private readonly PrintTableColumn tblZ = new PrintTableColumn("Z[Ohm]", textLen: 9, TextHorAlign.Center);
    private readonly PrintTableColumn tblR = new PrintTableColumn("R[Ohm]", textLen: 9, TextHorAlign.Center);
    private readonly PrintTableColumn tblI = new PrintTableColumn("I[A]", textLen: 7, TextHorAlign.Center);
    private readonly PrintTableColumn tblRel = new PrintTableColumn("Z[%]", textLen: 6, TextHorAlign.Center);

    /// <summary>
    /// The table holds these same column instances, so setting tblPrim.Text or tblSec.Text later
    /// changes the header it writes.
    /// </summary>
    private readonly PrintTable _tableSci;
    private readonly SciResultProvider _resultProvider;
    /// <summary>
    /// These rows are taken once, at construction, so results that arrive afterwards are not
    /// printed by this instance.
    /// </summary>
    private readonly List<SciTableRow> _results;

    public PrintingThermalSci(IPrinter printer, SciResultProvider resultProvider, ThermalPrintParameters printParameters)
        : base(printer, resultProvider, printParameters)
    {
        _resultProvider = resultProvider;
        _tableSci = new PrintTable(tblPrim, tblSec, tblPhase, tblZ, tblR, tblI, tblRel);

        // Only measured rows are printed.
        bool isModeSkip = Parameters.PrintEmptyResults == PrintingSkipEmptyResults.Skip;
        // Skip mode removes tap pairs with no measured phase. The Where then also removes
        // unmeasured phases inside measured pairs, and with skipping off it removes unmeasured
        // pairs too. For example, a pair with phase A measured and B and C empty prints only the A
        // line in either mode.
        _results = _resultProvider.EnumerateAllResults(isModeSkip)
            .Where(x => x.Timestamp != null)
            .ToList();
    }

    protected override List<string> GetAllPrintGraphs() => [];

    protected override void Print_Results()
    {
        // When no row was measured, or table printing is off, nothing is printed at all, not even
        // the heading.
        if (_results.Count == 0 || !PrtTable)
        {
            return;
        }

        var settings = _resultProvider.MeasurementMethod.Settings;
        // The heading is the test title followed by the H-side and X-side names joined by a colon.
        PrintMeasurementHeader($"{Properties.ResThermalPrinter.PrtRep_Thermal_ShortCircuitImpedance} {GetPrimSecTert(HSideWindingIndex)}:{GetPrimSecTert(XSideWindingIndex)}");

        PrintFontSize_32char_line();
        Fmt_TrafoHeaderLine5(Properties.ResThermalPrinter.PrtRep_Thermal_Utest, $"{settings.TestVoltage.DoubleToString()} V");
        Fmt_TrafoHeaderLine5(Properties.ResThermalPrinter.PrtRep_Thermal_Freq, $"{settings.TestFrequency.DoubleToString()} Hz");
        foreach (var phase in _resultProvider.PhaseInfos)
        {
            Fmt_TrafoHeaderLine5(string.Empty, $"{phase.Phase}: {phase.HSideConnection}:{phase.XSideConnection}");
        }

        Printer.NL();
        PrintFontSize_42char_line();

        // [..1] takes the first character of the side name and needs a non-empty name; an empty
        // one throws ArgumentOutOfRangeException.
        tblPrim.Text = GetPrimSecTert(HSideWindingIndex)[..1];
        tblSec.Text = GetPrimSecTert(XSideWindingIndex)[..1];
        _tableSci.WriteTableHeader(Printer);

        foreach (var row in _results)
        {
            _tableSci.WriteTableRow(Printer, new[]
            {
                row.HSideTapLabel,
                row.XSideTapLabel,
                row.Phase,
                FormatValue(row.Impedance, "F4"),
                FormatValue(row.AcResistance, "F4"),
                FormatValue(row.ITest, "F3"),
                row.RelativeImpedance is null ? string.Empty : (row.RelativeImpedance.Value * 100).ToString("F2", FormatHelpers.FormatProvider)
            });
        }
    }

    /// <summary>
    /// Null and NaN both print as "-"; any other value uses the given format with the shared
    /// provider, so 12.34567 with "F4" gives "12.3457".
    /// </summary>
    private static string FormatValue(double? value, string format) =>
        value is null || double.IsNaN(value.Value) ? "-" : value.Value.ToString(format, FormatHelpers.FormatProvider);
}
