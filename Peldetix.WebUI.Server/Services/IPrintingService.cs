/*
 * Declares printer initialisation, reset, test page, paper feed and printing a single report.
 */
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.WebUI.Server.Services;

public interface IPrintingService
{
    Task InitializePrinterAsync();
    bool Reset();
    void PrintTestPage();
    bool FeedPaper();
    Task<bool> PrintReportAsync(SingleReportParametersDto reportParameters);
}
