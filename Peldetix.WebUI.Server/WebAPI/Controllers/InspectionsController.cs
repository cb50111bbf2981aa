/*
 * Serves the api/v1/inspections endpoints for reading, saving, deleting, batch-deleting and
 * cloning inspection documents, using the GetByIdAsync, UpdateDocumentAsync and BulkDeleteAsync
 * helpers of RepositoryControllerBase. Deleting an inspection first runs a CouchDB Mango regex
 * query for the documents whose _id begins with the inspection id, then removes them all in one
 * bulk call. After a save or a successful delete, the cached recent measurement from
 * IRecentService is checked. If it refers to the affected inspection, its indices are clamped or
 * it is cleared, and it is written back. Exceptions are logged and turned into problem responses.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Peldetix.Measurement;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Repository;
using Peldetix.Service.Repository.CouchDb;
using Peldetix.Service.Repository.Helpers;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.WebAPI.Controllers;

/// <summary>
/// The repository service is also kept locally because CloneAsync and the prefix query call it
/// directly instead of going through the base class helpers.
/// </summary>
[Route("api/v1/inspections")]
[ApiController]
public class InspectionsController : RepositoryControllerBase<InspectionModel>
{
    private readonly ILogger<InspectionsController> _logger;
    private readonly IRepositoryService _repositoryService;
    /// <summary>
    /// Holds the cached recent measurement, which must stay consistent with inspections changed or
    /// removed by this controller.
    /// </summary>
    private readonly IRecentService _recentService;

    public InspectionsController(ILogger<InspectionsController> logger, IRepositoryService repositoryService,
        IRecentService recentService) : base(logger, repositoryService)
    {
        _logger = logger;
        _repositoryService = repositoryService;
        _recentService = recentService;
    }

    [HttpGet("{id}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<InspectionModel>> GetAsync([FromRoute] string id)
    {
        try
        {
            // Percent-escapes still present in the route value are decoded so the lookup uses the
            // stored form of the id.
            var decodedId = HttpUtility.UrlDecode(id);

            return await GetByIdAsync(decodedId).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"Unable to get inspection. Id='{id}'.");
            return Problem($"Unable to get inspection.");
        }
    }

    [HttpPut]
    [ProducesResponseType(200)]
    public async Task<ActionResult<InspectionModel>> UpdateAsync([FromBody] InspectionModel inspection)
    {
        try
        {
            var updated = await UpdateDocumentAsync(inspection).ConfigureAwait(false);

            // Only the cached copy is read here, and it is written back only if its indices no
            // longer fit the saved inspection.
            var recentMeasurement = _recentService.GetCachedRecentMeasurement();
            if (recentMeasurement.Inspection is not null && recentMeasurement.Inspection.Id == inspection.Id)
            {
                // The indices count as stale when the test plan index is past the end, or the
                // measurement index is past the end of that plan's measurements. When there are no
                // test plans, the first test is already true and the second is never evaluated.
                if (recentMeasurement.TestPlanIndex >= inspection.TestPlans.Length ||
                    recentMeasurement.MeasurementMethodIndex >=
                    inspection.TestPlans[recentMeasurement.TestPlanIndex].Measurements.Count)
                {
                    // Math.Max keeps the clamp upper bound at least 0, because Math.Clamp throws
                    // when the maximum is below the minimum. Example: with 2 test plans and
                    // TestPlanIndex 3, the index becomes 1; with no plans it becomes 0.
                    recentMeasurement.TestPlanIndex = Math.Clamp(recentMeasurement.TestPlanIndex, 0, Math.Max(0, inspection.TestPlans.Length - 1));
                    // The measurement index is clamped against the already corrected test plan.
                    // Example: plan 1 has 3 measurements and the index was 5, so it becomes 2. It
                    // is forced to 0 when there are no test plans, which avoids indexing an empty
                    // array.
                    recentMeasurement.MeasurementMethodIndex = inspection.TestPlans.Length == 0 ? 0 : Math.Clamp(recentMeasurement.MeasurementMethodIndex, 0, Math.Max(0, inspection.TestPlans[recentMeasurement.TestPlanIndex].Measurements.Count - 1));

                    await _recentService.UpdateRecentMeasurementAsync(recentMeasurement).ConfigureAwait(false);
                }
            }

            return updated;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"Unable to save inspection. Id='{inspection.Id}'.");
            return Problem($"Unable to save inspection.");
        }
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult> DeleteAsync([FromRoute] string id)
    {
        // Decoding happens before validation, so an id that decodes to only whitespace is rejected
        // too.
        var decodedId = HttpUtility.UrlDecode(id);

        if (string.IsNullOrWhiteSpace(decodedId))
        {
            _logger.LogWarning($"Delete called with invalid document Id: '{id}'.");
            return ValidationProblem("Invalid Id.");
        }

        try
        {
            // Collects the _id/_rev pairs of the inspection document and every document whose id
            // begins with it.
            var entries = await GetInspectionDocumentIdsAsync(decodedId).ConfigureAwait(false);

            // Is anything is found to delete?
            if (entries.Length == 0)
            {
                return NotFound();
            }

            // Multiple successful requests please WebUI to remove the document from its store.
            // It is important to not delete semi-successfully on requests because the WebUI would
            // end up in invalid state, unable to remove the remaining stuff using the UI.
            // With a little bit of luck, a new request would succeeds finally.

            var deleted = await BulkDeleteAsync(entries).ConfigureAwait(false);
            // A failed bulk delete leaves the recent measurement untouched, so a retry of the
            // request still finds it.
            if (!deleted)
            {
                _logger.LogWarning($"Unable to delete inspection {decodedId}.");
                return Problem("Unable to delete inspection.");
            }

            // The recent measurement is cleared only after the documents are actually gone.
            var recentMeasurement = _recentService.GetCachedRecentMeasurement();
            if (recentMeasurement.Inspection is not null && recentMeasurement.Inspection.Id == decodedId)
            {
                recentMeasurement.Clear();
                await _recentService.UpdateRecentMeasurementAsync(recentMeasurement).ConfigureAwait(false);
            }

            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"Unable to delete inspection {decodedId}.");
            return Problem("Unable to delete inspection.");
        }
    }

    [HttpPost("batchDelete")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> BatchDeleteAsync([FromBody] DocumentIdsDto ids)
    {
        try
        {
            // An empty list succeeds without any repository call.
            if (ids.Ids.Count == 0)
            {
                return Ok();
            }

            var allEntries = new List<CouchDbEntry>();
            var recent = _recentService.GetCachedRecentMeasurement();
            var clearRecent = false;

            // Ids from the body are used as given, without URL decoding, unlike the route ids of
            // the single-item endpoints.
            foreach (var id in ids.Ids)
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    _logger.LogWarning($"BatchDelete called with invalid document Id: '{id}'.");
                    // One blank id rejects the whole batch before anything is deleted.
                    return ValidationProblem("Invalid Id.");
                }

                var entries = await GetInspectionDocumentIdsAsync(id).ConfigureAwait(false);
                allEntries.AddRange(entries);

                // Only a flag is set here; the clear waits until the bulk delete has succeeded.
                if (recent.Inspection is not null && recent.Inspection.Id == id)
                {
                    clearRecent = true;
                }
            }

            // The 404 response is returned only when none of the ids matched a document; ids that
            // match nothing are otherwise ignored.
            if (allEntries.Count == 0)
            {
                return NotFound();
            }

            // All collected entries go into a single bulk request rather than one request per
            // inspection.
            var deleted = await BulkDeleteAsync(allEntries).ConfigureAwait(false);
            if (!deleted)
            {
                _logger.LogWarning($"Unable to delete multiple inspections.");
                return Problem("Unable to delete multiple inspections.");
            }

            if (clearRecent)
            {
                recent.Clear();
                await _recentService.UpdateRecentMeasurementAsync(recent).ConfigureAwait(false);
            }

            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"Unable to delete multiple inspections.");
            return Problem("Unable to delete multiple inspections.");
        }
    }

    [HttpPost("{id}/clone")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<InspectionModel>> CloneAsync([FromRoute] string id)
    {
        var decodedId = HttpUtility.UrlDecode(id);

        try
        {
            if (string.IsNullOrWhiteSpace(decodedId))
            {
                _logger.LogWarning($"Invalid inspection's ID: '{id}'.");
                return ValidationProblem("Invalid ID.");
            }

            // Reads the document directly; a null result becomes 404.
            var inspection = await _repositoryService.GetDocumentAsync<InspectionModel>(decodedId).ConfigureAwait(false);
            if (inspection is null)
            {
                return NotFound();
            }

            // The clone is only returned in the response; this method does not write it to the
            // repository.
            var clone = inspection.Clone();

            return Ok(clone);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"Unable to clone inspection.");
            return Problem("Unable to clone inspection.");
        }
    }

    [HttpPost("batch-delete-results")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> BatchDeleteResultsAsync([FromBody] DocumentIdsDto ids)
    {
        try
        {
            if (ids.Ids.Count == 0)
            {
                return Ok();
            }

            // Every id is validated before the delete, so a blank id rejects the whole batch.
            foreach (var id in ids.Ids)
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    _logger.LogWarning($"BatchDeleteResults called with invalid document Id: '{id}'.");
                    return ValidationProblem("Invalid Id.");
                }
            }

            // The ids are deleted as given, with no prefix lookup and no change to the recent
            // measurement, so only documents with exactly these ids are affected.
            var deleted = await BulkDeleteAsync(ids.Ids).ConfigureAwait(false);
            if (!deleted)
            {
                // Successful requests please WebUI to remove the document from its store.
                // It is important to not delete semi-successfully on requests because the WebUI 
                // would end up in invalid state, unable to remove the remaining stuff using the UI.
                // With a little bit of luck, a new request would succeeds finally.
                _logger.LogWarning($"BatchDeleteResults: not all results could be deleted.");
                return Problem("Unable to delete multiple results.");
            }

            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"Unable to delete multiple results.");
            return Problem("Unable to delete multiple results.");
        }
    }

    /// <summary>
    /// Rejects blank ids by throwing; the callers check for blank ids first.
    /// </summary>
    private async Task<CouchDbEntry[]> GetInspectionDocumentIdsAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(id));
        }

        try
        {
            // Regex.Escape makes regex metacharacters in the id match literally. The pattern ^id.*
            // then matches the id itself and any _id that begins with it.
            var escapedId = Regex.Escape(id);
            var query = new MangoQuery()
                                .AddSelector(selector =>
                                {
                                    selector.AddInstruction(new MangoQueryOperatorValuePair("_id", $"^{escapedId}.*", "$regex"));
                                    return selector;
                                })
                                .SetFields(new string[] { "_id", "_rev" });

            return await _repositoryService.FindDocumentsAsync<CouchDbEntry>(query.ToString()).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"Unable to get inspection document Ids.");
            // The exception is rethrown after logging, so the calling action's catch turns it into
            // a problem response.
            throw;
        }
    }
}
