using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Dtos;

public class ThermalPrintParameters
{
    public PrintingLogo PrintLogo { get; set; } = PrintingLogo.Standard;
    public PrintingTransformerHeader PrintTestObjectHeader { get; set; } = PrintingTransformerHeader.Full;
    public PrintingInspectionHeader PrintInspectionHeader { get; set; } = PrintingInspectionHeader.Normal;
    public PrintingResults PrintResults { get; set; } = PrintingResults.Normal;
    public PrintingSkipEmptyResults PrintEmptyResults { get; set; } = PrintingSkipEmptyResults.Skip;
    public List<string>? PrintGraphs { get; set; } = null;

    /// <summary>
    /// Used to keep the printing parameters for each Graph.
    /// Maximum entries: 4
    /// </summary>
    /// <remarks>
    /// [0]: WR, phase U, 
    /// [1]: WR, phase V, 
    /// [2]: WR, phase W, 
    /// [3]: WR, Mittelspannungwicklung
    /// </remarks>
    public ParametersDictionary Parameters { get; set; } = new();
}
