/*
 * Declares exporting chosen test objects as a DatabaseExport, importing one back with a summary,
 * and writing a PDF of several reports into a caller-supplied stream.
 */
using Peldetix.Measurement.Factory.Export;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

public interface IImportExportService
{
    Task<DatabaseExport> GetDatabaseExportAsync(IEnumerable<string> testObjectIds);
    Task<ImportSummaryDto> ImportTestObjectsAsync(DatabaseExport import);
    Task GeneratePdfAsync(Stream stream, MultipleReportParametersDto parameters);
}
