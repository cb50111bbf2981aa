/*
 * Moves test objects and the documents under them between the CouchDB database and a
 * DatabaseExport, and renders a PDF report of one inspection. Document ids form a dot-separated
 * hierarchy: a test object, its inspections, and the results and attachments under each
 * inspection. Every step uses that id prefix to decide which documents belong together. Import
 * reads the list of stored doc entries once, then walks the export from the top down. Unknown ids
 * are created with their whole subtree, ids whose revision matches the stored one are descended
 * into, and anything else is left as stored.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Factory.Export;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.Service.Repository.CouchDb;
using Peldetix.Service.Repository.Helpers;
using Peldetix.Service.Report;
using Peldetix.Service.Report.Data;
using Peldetix.TestObject.DbModels;
using Peldetix.WebUI.Server.Services.Measurements;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

public class ImportExportService : IImportExportService
{
    /// <summary>
    /// Shared copy of the model serialization defaults. Every CouchDbDocument deserialization here
    /// uses it, so ids and revisions are read the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(ModelSerialization.DefaultJsonSerializerOptions);

    private readonly ILogger<ImportExportService> _logger;
    private readonly IRepositoryService _repositoryService;
    private readonly IReportService _reportService;
    private readonly ISettingsService _settingsService;
    private readonly IMeasurementService _measurementService;

    public ImportExportService(
        ILogger<ImportExportService> logger,
        IRepositoryService repositoryService,
        IReportService reportService,
        ISettingsService settingsService,
        IMeasurementService measurementService)
    {
        _logger = logger;
        _repositoryService = repositoryService;
        _reportService = reportService;
        _settingsService = settingsService;
        _measurementService = measurementService;
    }

    /// <summary>
    /// Erst Test-Objekte, dann alle relevanten Documente, welche auf _id beginnen.
    /// </summary>
    public async Task<DatabaseExport> GetDatabaseExportAsync(IEnumerable<string> testObjectIds)
    {
        var export = new DatabaseExport { Date = DateTimeOffset.Now };
        // Matches inspection ids directly below a test object; the end anchor keeps the longer
        // result and attachment ids out.
        var inspectionRegEx = new Regex("^testobject_\\d*.inspection_\\d*$");
        foreach (var testObjectId in testObjectIds)
        {
            // Selects the test object and every document below it. For testobject_5 it matches
            // testobject_5 and testobject_5.inspection_1 but not testobject_50, because the id
            // must either end there or continue with a dot. Regex.Escape keeps the characters of
            // the id literal.
            var query = new MangoQuery()
                .AddSelector(selector => selector
                    .AddInstruction(new MangoQueryOperatorValuePair("_id", $"^{Regex.Escape(testObjectId)}(\\..*)?$", "$regex")));
            var rawdocuments = await _repositoryService.FindDocumentsAsync<JsonElement>(query.ToString())
                .ConfigureAwait(false);
            var documents = new List<Document>();
            foreach (var rawdocument in rawdocuments)
            {
                // GetProperty throws when _id is absent; only a null or empty id string is logged
                // and skipped.
                var id = rawdocument.GetProperty("_id");
                var docId = id.GetString();
                if (string.IsNullOrEmpty(docId))
                {
                    _logger.LogWarning($"Export: invalid document found for TestObject ID {testObjectId}. {rawdocument}");
                    continue;
                }

                documents.Add(new Document(docId, rawdocument));
            }

            // Single throws when no fetched document has exactly the requested id, so an unknown
            // test object id aborts the whole export.
            var testObject = documents.Single(x => x.Id == testObjectId).Element;
            var dbObject = new DatabaseTestObject { TestObject = testObject };
            foreach (var inspection in documents.Where(x => inspectionRegEx.IsMatch(x.Id)))
            {
                var dbInspection = new DatabaseInspection { Inspection = inspection.Element };
                dbObject.Inspections.Add(dbInspection);
                // Every document under the inspection id, at any depth, is exported with that
                // inspection.
                foreach (var result in documents.Where(x => x.Id.StartsWith(inspection.Id + ".")))
                {
                    // Ids ending in .attachments are fetched again with their attachments and
                    // stored separately; all other children go into Results.
                    if (result.Id.EndsWith(".attachments"))
                    {
                        var a = await _repositoryService.GetDocumentWithAttachmentsAsync<JsonElement>(result.Id);
                        dbInspection.Attachments.Add(a);
                    }
                    else
                    {
                        dbInspection.Results.Add(result.Element);
                    }
                }
            }

            export.TestObjects.Add(dbObject);
        }

        return export;
    }

    /// <summary>
    /// Rejects exports in a newer format, then imports each test object in turn. Each branch
    /// returns its own ImportSummaryDto, which is added into the overall summary.
    /// </summary>
    public async Task<ImportSummaryDto> ImportTestObjectsAsync(DatabaseExport import)
    {
        // Older or equal versions are accepted; only a newer format is refused.
        if (import.Version > DatabaseExport.CurrentVersion)
        {
            throw new InvalidDataException("Import file is not compatible with this version.");
        }

        var summary = new ImportSummaryDto { Success = true };
        // An export without test objects succeeds without reading the database.
        if (import.TestObjects.Count == 0)
        {
            return summary;
        }

        // Snapshot of all document ids and revisions, taken once. Every later existence check
        // reads this array, so documents created during this import are not seen by those checks.
        var allDocEntries = await _repositoryService.GetAllDocEntriesAsync().ConfigureAwait(false);

        foreach (var dbTestObject in import.TestObjects)
        {
            var importedTestObject = dbTestObject.TestObjectModel;

            if (importedTestObject == null)
            {
                _logger.LogWarning("Import: Test object is null.");
                continue;
            }

            // An id that RepositoryHelpers rejects is skipped, and none of that test object's
            // inspections are imported either.
            if (!RepositoryHelpers.IsTestObjectIdValid(importedTestObject.Id))
            {
                _logger.LogWarning($"Import: Test object id is invalid: '{importedTestObject.Id}'.");
                continue;
            }

            // SingleOrDefault throws if the snapshot holds the id twice; null means the test
            // object does not exist yet.
            var testObject = allDocEntries.SingleOrDefault(doc => doc.Id == importedTestObject.Id);

            if (testObject == null)
            {
                summary.Add(await ImportNewTestObjectAsync(dbTestObject).ConfigureAwait(false));
                continue;
            }

            // Only a test object whose stored revision equals the exported one is descended into.
            // With any other revision, the test object and everything under it are left as stored
            // and nothing is counted.
            if (testObject.Revision == importedTestObject.Revision)
            {
                summary.ExistingTestObjects++;
                summary.Add(await ImportInspectionsAsync(allDocEntries, dbTestObject));
            }
        }

        return summary;
    }

    /// <summary>
    /// Builds ReportData from the nameplate and inspection parameters and adds one report
    /// measurement per selected measurement that yields one. The PDF is then written to the given
    /// stream by the report service.
    /// </summary>
    public async Task GeneratePdfAsync(Stream stream, MultipleReportParametersDto parameters)
    {
        _logger.LogDebug("Start generate PDF report.");

        var applicationSettings = _settingsService.ApplicationSettings;
        // The nameplate header is shown unless PrintTestObjectHeader is explicitly No; the
        // language comes from the application settings.
        var reportParameters = new ReportParameters
        {
            Language = applicationSettings.Language,
            TemperatureUnit = DrabeDexFormatter.TemperatureUnit,
            IsNameplateVisible = parameters.NameplateParameters.PrintTestObjectHeader != PrintingTransformerHeader.No
        };

        var reportData = new Peldetix.Service.Report.Data.ReportData { Parameters = reportParameters };

        var testObjectId = parameters.NameplateParameters.TestObjectId;
        var inspectionId = parameters.InspectionParameters.InspectionId;
        // Both loads throw if the document is missing, so a wrong id stops the report before
        // anything is written to the stream.
        var testObject = await LoadTestObjectAsync(testObjectId).ConfigureAwait(false);
        var inspection = await LoadInspectionAsync(inspectionId).ConfigureAwait(false);
        var converter = new ReportDataConverter(reportParameters, testObject, inspection);
        reportData.TestObject = converter.ConvertTestObject();
        reportData.Inspection = converter.ConvertInspection();

        if (parameters.Measurements.Any())
        {
            foreach (var measurementToPrint in parameters.Measurements)
            {
                // Example: PrintResults No with PrintGraphs null still prints, because a null
                // graph list counts as printing graphs. PrintResults No with an empty graph list
                // makes printMeasurement false, and the measurement is left out.
                var skipEmptyResults = measurementToPrint.PrintEmptyResults == PrintingSkipEmptyResults.Skip;
                var printResults = measurementToPrint.PrintResults != PrintingResults.No;
                var printGraphs = measurementToPrint.PrintGraphs == null || measurementToPrint.PrintGraphs.Count > 0;
                var printMeasurement = printResults || printGraphs;
                if (printMeasurement)
                {
                    var measurementMethod = await _measurementService.GetResultProviderAsync(new SelectedMeasurement
                    {
                        TestObjectId = testObjectId,
                        InspectionId = inspectionId,
                        TestPlanIndex = measurementToPrint.TestPlanIndex,
                        MeasurementMethodIndex = measurementToPrint.MeasurementMethodIndex
                    });
                    // Measurements whose method does not use a measurement result document are not
                    // added to the report.
                    if (measurementMethod.UseMeasurementResultDocument)
                    {
                        var reportMeasurement = converter.ConvertMeasurement(measurementMethod, skipEmptyResults,
                            measurementToPrint.PrintGraphs, measurementToPrint.Parameters);
                        // ConvertMeasurement may return null; then nothing is added and no method
                        // parameters are touched.
                        if (reportMeasurement != null)
                        {
                            reportData.Inspection.AddMeasurement(reportMeasurement);
                            // Page visibility is stored per method short name. Two selected
                            // measurements of the same method share one entry, and the later one's
                            // flags win.
                            var measurementParameters = GetOrCreateMethodParameters(reportParameters, reportMeasurement.MethodShortName);
                            measurementParameters.IsResultsPageVisible = printResults;
                            measurementParameters.IsGraphsPageVisible = printGraphs;
                            // printMeasurement is always true at this point, so the settings page
                            // and the method are always marked visible for added measurements.
                            measurementParameters.IsSettingsPageVisible = printMeasurement;
                            measurementParameters.IsVisible = printMeasurement;
                        }
                    }
                }
            }
        }

        await _reportService.GeneratePdfReportAsync(stream, reportData);

        _logger.LogDebug("End generate PDF report.");
    }

    private static ReportMethodParameters GetOrCreateMethodParameters(ReportParameters reportParameters, string methodShortName)
    {
        if (!reportParameters.MethodParameters.TryGetValue(methodShortName, out var methodParameters) || methodParameters == null)
        {
            methodParameters = new ReportMethodParameters();
            reportParameters.MethodParameters[methodShortName] = methodParameters;
        }

        return methodParameters;
    }

    /// <summary>
    /// Loads the test object as TestObjectModel and throws a plain Exception when the repository
    /// returns null; LoadInspectionAsync follows the same pattern.
    /// </summary>
    private async Task<TestObjectModel> LoadTestObjectAsync(string testObjectId)
    {
        var result = await _repositoryService.GetDocumentAsync<TestObjectModel>(testObjectId).ConfigureAwait(false);
        return result ?? throw new Exception("TestObject not found");
    }

    private async Task<InspectionModel> LoadInspectionAsync(string inspectionId)
    {
        var newVar = await _repositoryService.GetDocumentAsync<InspectionModel>(inspectionId).ConfigureAwait(false);
        return newVar ?? throw new Exception("Inspection not found");
    }

    /// <summary>
    /// Ordinal prefix test on parentId plus a dot. With parent testobject_1,
    /// testobject_1.inspection_2 is a child, but testobject_10.inspection_2 is not, because the 1
    /// is followed by 0 rather than a dot. A null or empty parent and a null id both give false.
    /// </summary>
    private static bool IsChildId(string parentId, string id)
    {
        return !string.IsNullOrEmpty(parentId) && id != null && id.StartsWith(parentId + ".", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads only the document id from the raw element. A JSON null element yields a null document
    /// and counts as belonging; the ImportNew method it is passed to then logs and skips it.
    /// </summary>
    private static bool BelongsTo(string parentId, JsonElement element)
    {
        var document = JsonSerializer.Deserialize<CouchDbDocument>(element, JsonOptions);
        return document == null || IsChildId(parentId, document.Id);
    }

    /// <summary>
    /// Handles the inspections of a test object that already exists with the same revision. Unknown
    /// inspection ids are created with their results and attachments, inspections with a matching
    /// revision are descended into, and the rest are skipped. Each inspection id must lie under the
    /// test object id.
    /// </summary>
    private async Task<ImportSummaryDto> ImportInspectionsAsync(CouchDbEntry[] allDocEntries, DatabaseTestObject importedTestObject)
    {
        var summary = new ImportSummaryDto();
        // If TestObjectModel were null, this id would be null and IsChildId would reject every
        // inspection.
        var testObjectId = importedTestObject.TestObjectModel?.Id;
        foreach (var importedDbInspection in importedTestObject.Inspections)
        {
            var importedInspection = JsonSerializer.Deserialize<CouchDbDocument>(importedDbInspection.Inspection, JsonOptions);

            if (importedInspection == null)
            {
                _logger.LogWarning("Import: Inspection is null.");
                continue;
            }

            if (!IsChildId(testObjectId, importedInspection.Id))
            {
                _logger.LogWarning($"Import: Inspection id '{importedInspection.Id}' does not belong to test object '{testObjectId}'.");
                continue;
            }

            var inspection = allDocEntries.SingleOrDefault(doc => doc.Id == importedInspection.Id);

            if (inspection == null)
            {
                summary.Add(await ImportNewInspectionAsync(importedDbInspection).ConfigureAwait(false));
                continue;
            }

            if (inspection.Revision == importedInspection.Revision)
            {
                summary.ExistingInspections++;
                summary.Add(await ImportResultsAsync(allDocEntries, importedDbInspection));
                summary.Add(await ImportAttachmentsAsync(allDocEntries, importedDbInspection));
            }
        }

        return summary;
    }

    /// <summary>
    /// Creates each result document that belongs to the inspection and is missing from the
    /// snapshot; results already present are not written.
    /// </summary>
    private async Task<ImportSummaryDto> ImportResultsAsync(CouchDbEntry[] allDocEntries, DatabaseInspection importedInspection)
    {
        var summary = new ImportSummaryDto();
        // The inspection id is read from the exported inspection element. A null inspection gives
        // a null id, and IsChildId then rejects every result.
        var inspectionId = JsonSerializer.Deserialize<CouchDbDocument>(importedInspection.Inspection, JsonOptions)?.Id;
        foreach (var importedResultsElement in importedInspection.Results)
        {
            var importedResult = JsonSerializer.Deserialize<CouchDbDocument>(importedResultsElement, JsonOptions);

            if (importedResult == null)
            {
                _logger.LogWarning("Import: Results is null.");
                continue;
            }

            if (!IsChildId(inspectionId, importedResult.Id))
            {
                _logger.LogWarning($"Import: Results id '{importedResult.Id}' does not belong to inspection '{inspectionId}'.");
                continue;
            }

            var result = allDocEntries.SingleOrDefault(doc => doc.Id == importedResult.Id);

            if (result == null)
            {
                summary.Add(await ImportNewResultAsync(importedResultsElement));
                continue;
            }

            if (result.Revision != importedResult.Revision)
            {
                var resultInRepo = await _repositoryService
                    .GetDocumentAsync<MeasurementResultBase>(importedResult.Id).ConfigureAwait(false);
            }
        }

        return summary;
    }

    /// <summary>
    /// Same rules as ImportResultsAsync, applied to the inspection's attachment documents.
    /// </summary>
    private async Task<ImportSummaryDto> ImportAttachmentsAsync(CouchDbEntry[] allDocEntries, DatabaseInspection importedInspection)
    {
        var summary = new ImportSummaryDto();
        var inspectionId = JsonSerializer.Deserialize<CouchDbDocument>(importedInspection.Inspection, JsonOptions)?.Id;
        foreach (var importedAttachmentsElement in importedInspection.Attachments)
        {
            var importedAttachment = JsonSerializer.Deserialize<CouchDbDocument>(importedAttachmentsElement, JsonOptions);

            if (importedAttachment == null)
            {
                _logger.LogWarning("Import: Attachments is null.");
                continue;
            }

            if (!IsChildId(inspectionId, importedAttachment.Id))
            {
                _logger.LogWarning($"Import: Attachments id '{importedAttachment.Id}' does not belong to inspection '{inspectionId}'.");
                continue;
            }

            var attachment = allDocEntries.SingleOrDefault(doc => doc.Id == importedAttachment.Id);

            if (attachment == null)
            {
                summary.Add(await ImportNewAttachmentAsync(importedAttachmentsElement));
                continue;
            }

            if (attachment.Revision != importedAttachment.Revision)
            {
                var attachmentInRepo = await _repositoryService
                    .GetDocumentAsync<AttachmentsDocument>(importedAttachment.Id).ConfigureAwait(false);
            }
        }

        return summary;
    }

    /// <summary>
    /// Creates a test object that is not yet in the database. Its inspections are written first,
    /// each with its results and attachments, and the test object document is written last.
    /// </summary>
    private async Task<ImportSummaryDto> ImportNewTestObjectAsync(DatabaseTestObject importedTestObject)
    {
        var summary = new ImportSummaryDto();

        var newTestObject = JsonSerializer.Deserialize<CouchDbDocument>(importedTestObject.TestObject, JsonOptions);
        if (newTestObject == null)
        {
            _logger.LogWarning("Import: Test object is null.");
            return summary;
        }

        // Cleared so the exported revision is not sent with the write, which then creates the
        // document instead of updating a revision.
        newTestObject.Revision = null;

        foreach (var importedInspection in importedTestObject.Inspections)
        {
            // Inspections whose id is not under the new test object id are logged and skipped
            // rather than created elsewhere in the tree.
            if (!BelongsTo(newTestObject.Id, importedInspection.Inspection))
            {
                _logger.LogWarning($"Import: Inspection does not belong to test object '{newTestObject.Id}'.");
                continue;
            }

            summary.Add(await ImportNewInspectionAsync(importedInspection).ConfigureAwait(false));
        }

        var id = await _repositoryService.PutDocumentAsync(newTestObject, true).ConfigureAwait(false);
        summary.NewTestObjects += id != null ? 1 : 0;
        summary.Success &= id != null;
        return summary;
    }

    /// <summary>
    /// Creates an inspection and its subtree, writing the results and attachments before the
    /// inspection itself; each child must have an id below the inspection id.
    /// </summary>
    private async Task<ImportSummaryDto> ImportNewInspectionAsync(DatabaseInspection importedInspection)
    {
        var summary = new ImportSummaryDto();
        var newInspection = JsonSerializer.Deserialize<CouchDbDocument>(importedInspection.Inspection, JsonOptions);

        if (newInspection == null)
        {
            _logger.LogWarning("Import: Inspection is null.");
            return summary;
        }

        newInspection.Revision = null;

        foreach (var results in importedInspection.Results)
        {
            if (!BelongsTo(newInspection.Id, results))
            {
                _logger.LogWarning($"Import: Results do not belong to inspection '{newInspection.Id}'.");
                continue;
            }

            summary.Add(await ImportNewResultAsync(results));
        }

        foreach (var attachments in importedInspection.Attachments)
        {
            if (!BelongsTo(newInspection.Id, attachments))
            {
                _logger.LogWarning($"Import: Attachments do not belong to inspection '{newInspection.Id}'.");
                continue;
            }

            summary.Add(await ImportNewAttachmentAsync(attachments));
        }

        var id = await _repositoryService.PutDocumentAsync(newInspection, false).ConfigureAwait(false);
        // NewInspections counts only a write that returned an id; the &= keeps any false already
        // held in summary.Success.
        summary.NewInspections += id != null ? 1 : 0 ;
        summary.Success &= id != null;
        return summary;
    }

    /// <summary>
    /// Writes one result document without its revision. Success reports whether the repository
    /// returned an id, and no counter is incremented.
    /// </summary>
    private async Task<ImportSummaryDto> ImportNewResultAsync(JsonElement importedResultsElement)
    {
        var summary = new ImportSummaryDto();

        var importedResult = JsonSerializer.Deserialize<CouchDbDocument>(importedResultsElement, JsonOptions);
        if (importedResult == null)
        {
            _logger.LogWarning("Import: Results is null.");
            return summary;
        }

        importedResult.Revision = null;

        var id = await _repositoryService.PutDocumentAsync(importedResult, false).ConfigureAwait(false);
        summary.Success = id != null;
        return summary;
    }

    /// <summary>
    /// Attachment counterpart of ImportNewResultAsync, writing the attachment document the same way
    /// without its revision.
    /// </summary>
    private async Task<ImportSummaryDto> ImportNewAttachmentAsync(JsonElement importedAttachmentsElement)
    {
        var summary = new ImportSummaryDto();

        var importedAttachment = JsonSerializer.Deserialize<CouchDbDocument>(importedAttachmentsElement, JsonOptions);
        if (importedAttachment == null)
        {
            _logger.LogWarning("Import: Attachments is null.");
            return summary;
        }

        importedAttachment.Revision = null;

        var id = await _repositoryService.PutDocumentAsync(importedAttachment, false).ConfigureAwait(false);
        summary.Success = id != null;
        return summary;
    }
}
