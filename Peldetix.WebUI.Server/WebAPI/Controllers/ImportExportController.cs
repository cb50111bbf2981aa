/*
 * Exposes HTTP endpoints that move test-object data and PDF reports between the database and
 * files. There are two export paths (written to a device file or sent as a download), one import
 * path, and two PDF paths (downloaded or written to a file). Each action first checks its form or
 * body inputs through the file system service, then hands the content work to the import/export
 * service. File-writing actions canonicalize the combined path, write the file, re-read its info
 * and return it as a DTO, while download actions build the response in a memory stream. In the
 * export and PDF actions a DocumentNotFoundException becomes 404, and any other exception becomes
 * a logged generic problem response.
 */
using System.IO;
using System.IO.Abstractions;
using System.Net.Mime;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.IdentityModel.Tokens;
using Peldetix.Measurement.Factory.Export;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI.Models;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;

namespace Peldetix.WebUI.Server.WebAPI.Controllers;

[Route("api/v1/import-export")]
[ApiController]
public class ImportExportController : ControllerBase
{
    /// <summary>
    /// These shared options copy the model defaults, indent the output and omit null-valued
    /// properties. The import action reads files back with the same options that the export actions
    /// write them with.
    /// </summary>
    public static readonly JsonSerializerOptions JsonImportExportOptions =
        new JsonSerializerOptions(ModelSerialization.DefaultJsonSerializerOptions)
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

    private readonly IFileSystemService _fileSystemService;
    private readonly IImportExportService _importExportService;
    private readonly ILogger<ImportExportController> _logger;

    public ImportExportController(IImportExportService importExportService, IFileSystemService fileSystemService,
        ILogger<ImportExportController> logger)
    {
        _importExportService = importExportService;
        _fileSystemService = fileSystemService;
        _logger = logger;
    }

    ///<summary>
    /// exports given test objects to the given file.
    ///</summary>
    [HttpPost("export-test-objects")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<FileElementDto>> ExportTestObjectsAsync([FromForm] string path,
        [FromForm] string name, [FromForm] string[] testObjectIds)
    {
        // An empty ID array is rejected before any path check. Each check returns a validation
        // problem without calling the export service.
        if (testObjectIds.Length == 0)
            return ValidationProblem("No test object IDs provided.");

        if (string.IsNullOrWhiteSpace(path) || !_fileSystemService.ValidatePath(path))
            return ValidationProblem($"Invalid path: '{path}'.");

        if (string.IsNullOrWhiteSpace(name) || !_fileSystemService.ValidateFileName(name))
            return ValidationProblem($"Invalid filename: '{name}'.");

        try
        {
            // The export is built before anything is written, so a missing document produces 404
            // and no file is created.
            var exportResult = await _importExportService.GetDatabaseExportAsync(testObjectIds).ConfigureAwait(false);

            // Only the combined path is canonicalized. The error message below still reports the
            // uncanonicalized combination of the caller's inputs.
            var fullFileName = _fileSystemService.Canonicalize(Path.Combine(path, name));
            await _fileSystemService.WriteJsonFileAsync(fullFileName, exportResult, JsonImportExportOptions)
                .ConfigureAwait(false);
            // Re-reading the file info after the write confirms that the file exists. A null or
            // non-existent result is reported as a server problem rather than as success.
            var fileInfo = _fileSystemService.GetFileInfo(fullFileName);
            if (fileInfo == null || !fileInfo.Exists)
                return Problem($"Unable to create test objects file '{Path.Combine(path, name)}'.");
            return Ok(_fileSystemService.ConvertToDto(fileInfo));
        }
        catch (DocumentNotFoundException e)
        {
            _logger.LogWarning(e, "Document is missing for Export.");
            return NotFound();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to export test objects.");
            return Problem("Unable to export test objects.");
        }
    }

    /// <summary>
    /// Import has no DocumentNotFoundException handler, so every failure after validation,
    /// including errors from the service, becomes a generic problem response.
    /// </summary>
    [HttpPost("import-test-objects")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<ImportSummaryDto>> ImportTestObjectsAsync([FromForm] string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return ValidationProblem("missing parameter: fileName");

        try
        {
            // Only the directory part is passed to ValidatePath, and only after canonicalization,
            // so the check sees the resolved location. The file name itself is never passed to
            // ValidateFileName.
            var fullFileName = _fileSystemService.Canonicalize(fileName);
            var directory = Path.GetDirectoryName(fullFileName);
            if (string.IsNullOrWhiteSpace(directory) || !_fileSystemService.ValidatePath(directory))
                return ValidationProblem($"Invalid path: '{fileName}'.");

            var fileInfo = _fileSystemService.GetFileInfo(fullFileName);
            if (fileInfo == null || !fileInfo.Exists) return ValidationProblem($"File not found: '{fileName}'");

            // A null deserialization result is treated as an unreadable file. JSON that makes the
            // reader throw falls into the catch below instead.
            var inputData = await _fileSystemService.ReadJsonFileAsync<DatabaseExport>(fullFileName, JsonImportExportOptions)
                .ConfigureAwait(false);
            if (inputData == null) return Problem("Unable to read import file.");

            // A file whose Version is greater than DatabaseExport.CurrentVersion is refused with
            // 400, while equal or older versions go on to the service. For example, if
            // CurrentVersion were 3, a file at version 4 would be rejected and one at version 2
            // would be imported.
            if (inputData.Version > DatabaseExport.CurrentVersion)
                return Problem(
                    detail:
                    "Imported file has been created with a newer version of the firmware. Please update the firmware to be able to import this file.",
                    statusCode: 400,
                    title: "Invalid import file");

            var importSummary = await _importExportService.ImportTestObjectsAsync(inputData).ConfigureAwait(false);
            return Ok(importSummary);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to import test objects.");
            return Problem("Unable to import test objects.");
        }
    }

    /// <summary>
    /// Unlike the export action, this one takes no path. The export is returned directly to the
    /// client as a JSON attachment, and DisableRequestSizeLimit lifts the request body cap for it.
    /// </summary>
    [HttpPost("download-test-objects")]
    [DisableRequestSizeLimit]
    [ProducesResponseType(typeof(FileResult), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DownloadTestObjectsAsync([FromForm] string name, [FromForm] string[] testObjectIds)
    {
        if (testObjectIds.Length == 0)
            return ValidationProblem("No test object IDs provided.");

        if (string.IsNullOrWhiteSpace(name) || !_fileSystemService.ValidateFileName(name))
            return ValidationProblem($"Invalid filename: '{name}'.");

        try
        {
            var exportResult = await _importExportService.GetDatabaseExportAsync(testObjectIds).ConfigureAwait(false);

            // The whole export is serialized into memory with the same options used for files, so
            // a downloaded file can be imported just like a file written by the export action.
            var dataStream =
                new MemoryStream(
                    JsonSerializer.SerializeToUtf8Bytes(exportResult, JsonImportExportOptions));
            dataStream.Position = 0;

            // FileStreamResult disposes the stream after writing the response, so this method
            // needs no using block for it.
            var fileResponse = new FileStreamResult(dataStream, MediaTypeNames.Application.Json)
                { FileDownloadName = name };

            return fileResponse;
        }
        catch (DocumentNotFoundException e)
        {
            _logger.LogWarning(e, "Document is missing for Export.");
            return NotFound();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to export test objects.");
            return Problem("Unable to export test objects.");
        }
    }

    [HttpPost("download-pdf-report")]
    [DisableRequestSizeLimit]
    [ProducesResponseType(typeof(FileResult), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DownloadPdfReportAsync([FromBody] PdfReportDto parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters.Name) || !_fileSystemService.ValidateFileName(parameters.Name))
            return ValidationProblem($"Invalid filename: '{parameters.Name}'.");
        try
        {
            // The buffer starts with 1 MiB of capacity and still grows if the PDF is larger.
            var dataStream = new MemoryStream(1024*1024);

            await _importExportService.GeneratePdfAsync(dataStream, parameters.PrintingParameters)
                .ConfigureAwait(false);
            // If the generator writes nothing, the action reports a problem instead of sending an
            // empty PDF.
            if (dataStream.Length == 0)
            {
                _logger.LogWarning("Unable to create PDF. dataStream is empty.");
                return Problem("Unable to create PDF.");
            }

            // Writing advances the stream position, so it is reset to the start. Otherwise the
            // response would be sent from wherever the generator stopped.
            dataStream.Position = 0;

            var fileResponse = new FileStreamResult(dataStream, MediaTypeNames.Application.Pdf)
                { FileDownloadName = parameters.Name };

            return fileResponse;
        }
        catch (DocumentNotFoundException e)
        {
            _logger.LogWarning(e, "Document is missing for PDF Export.");
            return NotFound();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to download PDF report.");
            return Problem("Unable to download PDF report.");
        }
    }

    /// <summary>
    /// This action writes the PDF to a file on the device instead of returning it. The write is
    /// wrapped in WriteToUsbAsync, using a mount point taken from the canonical path.
    /// </summary>
    [HttpPost("create-pdf-report")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<FileElementDto>> CreatePdfReportAsync([FromBody] PdfReportDto parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters.Path) || !_fileSystemService.ValidatePath(parameters.Path))
            return ValidationProblem($"Invalid path: '{parameters.Path}'.");

        if (string.IsNullOrWhiteSpace(parameters.Name) || !_fileSystemService.ValidateFileName(parameters.Name))
            return ValidationProblem($"Invalid filename: '{parameters.Name}'.");

        try
        {
            var fullFileName = _fileSystemService.Canonicalize(Path.Combine(parameters.Path, parameters.Name));

            // The mount point comes from the canonicalized full name. The file is created and
            // filled only inside the callback passed to WriteToUsbAsync.
            string mountPoint = _fileSystemService.ExtractMountPoint(fullFileName);
            await _fileSystemService.WriteToUsbAsync(mountPoint,
                async () =>
                {
                    // await using disposes the file stream when the callback ends, so the file is
                    // closed before the existence check below reads its info.
                    await using var fileStream = _fileSystemService.CreateFile(fullFileName);
                    await _importExportService.GeneratePdfAsync(fileStream, parameters.PrintingParameters)
                        .ConfigureAwait(false);
                }).ConfigureAwait(false);

            var fileInfo = _fileSystemService.GetFileInfo(fullFileName);
            if (fileInfo == null || !fileInfo.Exists)
                return Problem($"Unable to create PDF file '{Path.Combine(parameters.Path, parameters.Name)}'.");

            return Ok(_fileSystemService.ConvertToDto(fileInfo));
        }
        catch (DocumentNotFoundException e)
        {
            _logger.LogWarning(e, "Document is missing for PDF Export.");
            return NotFound();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to create PDF report.");
            return Problem("Unable to create PDF report.");
        }
    }
}
