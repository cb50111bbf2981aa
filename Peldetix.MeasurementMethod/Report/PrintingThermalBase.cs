/*
 * A subclass supplies its graph names and its result printing, and Print drives the whole
 * printout, calling Print_Results after the optional headers. The constructor keeps the printer,
 * result provider and print parameters, and rejects any test object that is not a
 * TransformerModel, so every later member can rely on Trafo. The winding indexes are copied once
 * at construction, while HSideWinding and XSideWinding index into Trafo.Windings on each read. The
 * graph selection is built on first use and then cached for the instance's lifetime.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Properties;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod.Report;

/// <summary>
/// Lays out a measurement on the thermal printer: the test object and inspection headers as the
/// print parameters ask, then the method's results (Print_Results). Header lines are written as
/// "label: value" with the label padded to 5 or 6 characters.
/// </summary>
public abstract class PrintingThermalBase
{
    /// <summary>
    /// Caps the underline beneath a measurement title, matching the Chars32 font that
    /// PrintMeasurementHeader selects just before writing it.
    /// </summary>
    private const int HeaderLineLength = 32;

    protected PrintingThermalBase(IPrinter printer, ResultProviderBase resultProvider, ThermalPrintParameters printParameters)
    {
        Printer = printer;
        ResultProvider = resultProvider;
        Parameters = printParameters;
        // The cast fails here, so a non-transformer test object is rejected when the printer
        // object is built, not partway through a printout.
        Trafo = resultProvider.MeasurementInfo.TestObject as TransformerModel
                ?? throw new ArgumentException("Thermal print is only available for transformers.", nameof(resultProvider));
        // No range check is made here; an index outside Trafo.Windings only throws when
        // HSideWinding or XSideWinding is read.
        HSideWindingIndex = resultProvider.MeasurementInfo.HSideWindingIndex;
        XSideWindingIndex = resultProvider.MeasurementInfo.XSideWindingIndex;
    }

    protected IPrinter Printer { get; }

    protected ResultProviderBase ResultProvider { get; }

    protected ThermalPrintParameters Parameters { get; }

    protected TransformerModel Trafo { get; }

    protected int HSideWindingIndex { get; }

    protected int XSideWindingIndex { get; }

    protected TransformerWinding HSideWinding => Trafo.Windings[HSideWindingIndex];

    protected TransformerWinding XSideWinding => Trafo.Windings[XSideWindingIndex];

    /// <summary>
    /// The graphs to print: those the parameters name (all of the method's graphs when they name
    /// none), as far as the method has them.
    /// </summary>
    protected List<string> PrintGraphs => _printGraphs ??= GetAllPrintGraphs()
        .Where(graph => Parameters.PrintGraphs == null || Parameters.PrintGraphs.Contains(graph))
        .ToList();

    /// <summary>
    /// Null until PrintGraphs is first read; after that the filter is never recomputed, so a later
    /// change to Parameters.PrintGraphs would not be seen.
    /// </summary>
    private List<string>? _printGraphs;

    /// <summary>
    /// Every PrintingResults value other than No turns the table on.
    /// </summary>
    protected bool PrtTable => Parameters.PrintResults != PrintingResults.No;

    /// <summary>
    /// Reading this builds the cached graph list; parameters naming only graphs the method lacks
    /// give an empty list and so false.
    /// </summary>
    protected bool PrtGraph => PrintGraphs.Count > 0;

    protected abstract List<string> GetAllPrintGraphs();

    /// <summary>
    /// Runs with the Chars32 font set at the start of Print, unless the subclass changes the font
    /// itself.
    /// </summary>
    protected abstract void Print_Results();

    public void Print()
    {
        // The returned line width is ignored here; only the font change matters, since every
        // header line is written in it.
        PrintFontSize_32char_line();
        if (Parameters.PrintTestObjectHeader != PrintingTransformerHeader.No)
        {
            PrintTestObjectHeader();
        }

        if (Parameters.PrintInspectionHeader != PrintingInspectionHeader.No)
        {
            PrintInspectionHeader();
        }

        Print_Results();
        // One empty line closes the printout after the results.
        Printer.NL();
    }

    private void PrintTestObjectHeader()
    {
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Name, Trafo.Name);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Manu, Trafo.Manufacturer);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Type, Trafo.Model);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_SN, Trafo.SerialNumber);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Built, Trafo.YearBuilt);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Loc, Trafo.Location);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_VG, Trafo.Configuration);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_MaxRatedPower, Trafo.MaxRatedPower.RatedPowerToString(true));
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Rem, Trafo.Remarks);
        Printer.NL();
    }

    private void PrintInspectionHeader()
    {
        var inspection = ResultProvider.MeasurementInfo.Inspection;
        // Date and time come from the stored last test time, not the clock; when it is null, both
        // lines print their label with an empty value.
        var resultTime = ResultProvider.GetLastTestTime();
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Meas, inspection.Name);
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Date, resultTime?.ToString("yyyy-MM-dd", FormatHelpers.FormatProvider));
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Time, resultTime?.ToString("HH:mm:ss", FormatHelpers.FormatProvider));
        // Trim drops the joining space when either part is empty, so a device type with no serial
        // number prints as the type alone.
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Dev, $"{inspection.DeviceType} {inspection.DeviceSerialNumber}".Trim());
        Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Rem, inspection.Remarks);
        Printer.NL();
    }

    /// <summary>
    /// The title of the method's results, underlined, in the normal font.
    /// </summary>
    protected void PrintMeasurementHeader(string title)
    {
        PrintFontSize_32char_line();
        Printer.Write(title);
        Printer.NL();
        // A 10-character title gets 10 '=' characters, while a 40-character title is cut to 32.
        Printer.Write(new string('=', Math.Min(title.Length, HeaderLineLength)));
        Printer.NL();
    }

    protected void Fmt_TrafoHeaderLine5(string label, string? value) => WriteHeaderLine(label, 5, value);

    protected void Fmt_TrafoHeaderLine6(string label, string? value) => WriteHeaderLine(label, 6, value);

    private void WriteHeaderLine(string label, int labelLength, string? value)
    {
        // An empty or null label drops the colon but keeps two spaces, so values stay in one
        // column: "Name" at width 5 gives "Name : value", and an empty label gives seven spaces
        // then the value.
        var separator = string.IsNullOrEmpty(label) ? "  " : ": ";
        // PadRight never shortens, so a label longer than the width pushes its value further
        // right.
        Printer.Write((label ?? string.Empty).PadRight(labelLength) + separator + (value ?? string.Empty));
        Printer.NL();
    }

    /// <summary>
    /// "Prim", "Sec" or "Tert" for winding index 0, 1 or 2.
    /// </summary>
    protected static string GetPrimSecTert(int windingIndex) => windingIndex switch
    {
        0 => ResThermalPrinter.PrtRep_Thermal_WSPrim,
        1 => ResThermalPrinter.PrtRep_Thermal_WSSec,
        2 => ResThermalPrinter.PrtRep_Thermal_WSTert,
        _ => windingIndex.WindingIndexToShortString()
    };

    /// <summary>
    /// The tap at the index, or the unknown tap when the index lies outside the taps.
    /// </summary>
    protected static TransformerTap GetTap(TransformerTap[] taps, int index)
    {
        // Negative or too-large indexes do not throw; they print as TransformerTap.Unknown.
        return index >= 0 && index < taps.Length ? taps[index] : TransformerTap.Unknown;
    }

    protected int PrintFontSize_32char_line() => SetFont(PrinterFont.Chars32);

    protected int PrintFontSize_42char_line() => SetFont(PrinterFont.Chars42);

    protected int PrintFontSizeTitleGraph() => SetFont(PrinterFont.Chars16);

    /// <summary>
    /// Returns the printer's characters per line after the change, so callers can size their lines
    /// for the font they just chose.
    /// </summary>
    private int SetFont(PrinterFont font)
    {
        Printer.SetFont(font);
        return Printer.CharsPerLine;
    }
}
