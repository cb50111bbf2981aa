/*
 * Renders the PDF report of one inspection from the ReportData that ImportExportService builds.
 */
using Peldetix.Service.Report.Data;

namespace Peldetix.Service.Report;

public interface IReportService
{
    /// <summary>
    /// Writes the whole PDF document to the stream; the stream is left open.
    /// </summary>
    Task GeneratePdfReportAsync(Stream stream, ReportData reportData);
}
