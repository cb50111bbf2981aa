/*
 * Drives the thermal printer reached through the device adapter: setting it up, resetting it,
 * feeding paper, and printing a test page or a measurement's report. Every call that touches the
 * printer goes through the Printer property, which throws when the device reports no printer.
 * PrintReportAsync looks up the measurement's result provider from the report parameters and lets
 * it print itself with flags taken from those parameters.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using IPrinter = Peldetix.Device.Driver.Lib.Printer.IPrinter;

namespace Peldetix.WebUI.Server.Services;

public class PrintingService : IPrintingService
{
  private readonly ILogger<PrintingService> _logger;
  private readonly IDeviceControlAdapter _device;
  private readonly Measurements.IMeasurementService _measurement;

  /// <summary>
  /// Read on each use, so every call sees the device's current printer, or throws if there is none.
  /// </summary>
  private IPrinter Printer => _device.Printer ?? throw new Exception("Printer not available");


  public PrintingService(ILogger<PrintingService> logger, IDeviceControlAdapter device, Measurements.IMeasurementService measurement)
  {
    _logger = logger;
    _device = device;
    _measurement = measurement;
  }

  public async Task InitializePrinterAsync()
  {
    _logger.LogInformation("Initialize Printer");
    // Sends the device command, waits 200 ms, resets, then waits another second, so the whole call
    // takes at least 1.2 s.
    _device.SendDeviceAsyncCommand(mAtosMisc.mAtos_TRPrinter_115k2.Cmd);
    await Task.Delay(200).ConfigureAwait(false);

    Reset();

    await Task.Delay(1000).ConfigureAwait(false);
  }

  public bool Reset()
  {
    _logger.LogDebug("Reset Printer");
    Printer.Reset();
    // Always returns true; a missing printer shows up as the exception from Printer instead.
    return true;
  }

  public void PrintTestPage()
  {
    _logger.LogDebug("Print test page");
    Printer_GPT4312Test.TestCharSet(Printer);
    Printer.NL();
    Printer.NL();
  }

  public bool FeedPaper()
  {
    Printer.FF();
    return true;
  }

  public async Task<bool> PrintReportAsync(SingleReportParametersDto reportParameters)
  {
    var result = await GetResultProviderAsync(reportParameters);

    IResultProvider resultProvider = result;
    var printParameters = new ThermalPrintParameters
    {
      PrintLogo = reportParameters.NameplateParameters.PrintLogo,
      PrintTestObjectHeader = reportParameters.NameplateParameters.PrintTestObjectHeader,
      PrintInspectionHeader = reportParameters.InspectionParameters.PrintInspectionHeader,
      PrintResults = reportParameters.MeasurementParameters.PrintResults,
      PrintEmptyResults = reportParameters.MeasurementParameters.PrintEmptyResults,
      PrintGraphs = reportParameters.MeasurementParameters.PrintGraphs,
      Parameters = reportParameters.MeasurementParameters.Parameters
    };
    // The result provider does the formatting and printing itself; this method returns true once
    // that call comes back without an exception.
    resultProvider.ThermalPrint(Printer, printParameters);
    return true;
  }

  private Task<IResultProvider> GetResultProviderAsync(SingleReportParametersDto printParameters)
  {
    // Identifies the measurement with values from all three parameter groups: test object,
    // inspection, and test plan plus method index.
    var ident = new SelectedMeasurement
    {
      TestObjectId = printParameters.NameplateParameters.TestObjectId,
      InspectionId = printParameters.InspectionParameters.InspectionId,
      TestPlanIndex = printParameters.MeasurementParameters.TestPlanIndex,
      MeasurementMethodIndex = printParameters.MeasurementParameters.MeasurementMethodIndex
    };

    return _measurement.GetResultProviderAsync(ident);
  }
}
