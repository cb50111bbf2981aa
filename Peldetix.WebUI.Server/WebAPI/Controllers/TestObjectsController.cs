/*
 * Serves the REST endpoints for test objects and the inspections stored beneath them, backed by a
 * CouchDB-style repository queried with Mango selectors. Single-document reads and writes go
 * through the inherited base-class helpers. List, filter and cascade-delete endpoints build Mango
 * queries and call the repository service directly. Several endpoints also keep the shared
 * recent-measurement record from the recent service in step: they clear it when its test object or
 * inspection goes away, and replace it when a new inspection is added. Most handlers catch every
 * exception, log a warning and return a generic Problem response, so callers never see the
 * exception details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Peldetix.Measurement;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Factory;
using Peldetix.MeasurementMethod;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.Service.Repository.CouchDb;
using Peldetix.Service.Repository.Helpers;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.WebAPI.Controllers
{
    /// <summary>
    /// Every route is under api/v1/test-objects, and the base class is typed to TestObjectModel, so
    /// its generic document helpers work on test object documents.
    /// </summary>
    [Route("api/v1/test-objects")]
    [ApiController]
    public class TestObjectsController : RepositoryControllerBase<TestObjectModel>
    {
        private readonly ILogger<TestObjectsController> _logger;
        private readonly IRepositoryService _repositoryService;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IRecentService _recentService;
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// Projection shared by ListAllAsync and FilterAsync so both list endpoints return the same
        /// reduced TestObjectInfoDto shape instead of full documents.
        /// </summary>
        private readonly string[] TestObjectInfoFields = { "_id", "_rev", "kind", "name", "configuration", "serialNumber", "model", "modified_at" };
        /// <summary>
        /// The logger and repository service are passed to the base class and also kept here,
        /// because this class queries the repository directly as well as through the base helpers.
        /// </summary>
        public TestObjectsController(ILogger<TestObjectsController> logger, IRepositoryService repositoryService, IDeviceInfo deviceInfo, IRecentService recentService, ILicenseService licenseService) : base(logger, repositoryService)
        {
            _logger = logger;
            _repositoryService = repositoryService;
            _deviceInfo = deviceInfo;
            _recentService = recentService;
            _licenseService = licenseService;
        }

        [HttpGet("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<TestObjectModel>> GetAsync([FromRoute] string id)
        {
            try
            {
                // Route values may arrive URL-encoded, so the ID is decoded before lookup; the raw
                // value is still what appears in the log message.
                var decodedId = HttpUtility.UrlDecode(id);
                return await GetByIdAsync(decodedId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to get test object. Id='{id}'.");
                return Problem("Unable to get test object.");
            }
        }

        [HttpPost]
        [HttpPut]
        [ProducesResponseType(200)]
        public async Task<ActionResult<TestObjectModel>> CreateOrUpdateAsync([FromBody] TestObjectModel testObject)
        {
            try
            {
                // An empty or whitespace Id marks a new document, so HTTP verb alone does not
                // decide between create and update; both POST and PUT reach this method.
                if (string.IsNullOrWhiteSpace(testObject.Id))
                {
                    // One timestamp feeds both the generated document ID and the base fields, so
                    // the ID and creation time describe the same instant.
                    var currentTimestamp = DateTimeOffset.Now;
                    var documentId = RepositoryHelpers.CreateTestObjectDocumentId(currentTimestamp);
                    testObject.InitializeDocumentBaseFields(documentId, currentTimestamp);
                    // Runs before the insert so the stored document already has its configuration
                    // name set.
                    testObject.UpdateConfigurationName(); // update configuration
                    var result = await AddDocumentAsync(testObject)
                            .ConfigureAwait(false);

                    return result;
                }
                else
                {
                    // Update path: the client-supplied Id selects the document to overwrite.
                    var updated = await UpdateDocumentAsync(testObject).ConfigureAwait(false);
                    // Update recent measurement Db model
                    var recent = _recentService.GetCachedRecentMeasurement();
                    // Clears the cached recent measurement only when it points at this test object
                    // and its inspection is no longer listed in the saved InspectionIds. Example:
                    // recent holds inspection B, and the update leaves InspectionIds as [A].
                    // Recent is cleared and persisted, so it does not keep pointing at an
                    // inspection the test object no longer lists.
                    if (recent.TestObject != null && recent.TestObject.Id == testObject.Id && recent.Inspection != null &&
                        !testObject.InspectionIds.Contains(recent.Inspection.Id))
                    {
                        recent.Clear();
                        await _recentService.UpdateRecentMeasurementAsync(recent).ConfigureAwait(false);
                    }
                    return updated;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to save test object. Id='{testObject.Id}'.");
                return Problem("Unable to save test object.");
            }
        }

        [HttpDelete("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult> DeleteAsync([FromRoute] string id)
        {
            // The ID is checked here, before the try block, so an invalid value gets a validation
            // response rather than the generic Problem.
            var decodedId = HttpUtility.UrlDecode(id);
            if (string.IsNullOrWhiteSpace(decodedId))
            {
                _logger.LogWarning($"Delete called with invalid document Id: '{id}'.");
                return ValidationProblem("Invalid Id.");
            }

            try
            {
                // Collects the test object together with every document whose ID starts with it,
                // so one bulk call removes the whole group.
                var allEntries = await GetTestObjectDocumentIdsAsync(decodedId).ConfigureAwait(false);
                // No match at all means the test object does not exist, so the handler returns 404
                // before any delete is attempted.
                if (allEntries.Length == 0)
                    return NotFound();

                // A false result is reported as a Problem, and the recent measurement is left
                // untouched in that case.
                var success = await BulkDeleteAsync(allEntries).ConfigureAwait(false);

                if (!success)
                {
                    _logger.LogWarning($"Unable to delete test object {decodedId}.");
                    return Problem($"Unable to delete test object.");
                }

                var recent = _recentService.GetCachedRecentMeasurement();
                // The recent measurement is reset only after a successful bulk delete. The
                // comparison uses the route value id.
                if (recent.TestObject != null && recent.TestObject.Id == id)
                {
                    recent.Clear();
                    await _recentService.UpdateRecentMeasurementAsync(recent).ConfigureAwait(false);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to delete test object {decodedId}.");
                return Problem($"Unable to delete test object.");
            }
        }

        // Batch delete by IDs in request body
        [HttpPost("batchDelete")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> BatchDeleteAsync([FromBody] DocumentIdsDto ids)
        {
            try
            {
                // An empty list succeeds immediately without querying the repository.
                if(ids.Ids.Count == 0)
                    return Ok();

                var allEntries = new List<CouchDbEntry>();
                var recent = _recentService.GetCachedRecentMeasurement();
                // A blank ID anywhere in the list ends the request with a validation error. At
                // that point nothing has been deleted, though a recent-measurement reset made in
                // an earlier iteration remains.
                foreach (var id in ids.Ids)
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        _logger.LogWarning($"BatchDelete called with invalid document Id: '{id}'.");
                        return ValidationProblem("Invalid Id.");
                    }

                    // Entries for every requested ID are gathered first, so all deletes go out in
                    // one bulk call at the end.
                    var entries = await GetTestObjectDocumentIdsAsync(id).ConfigureAwait(false);
                    allEntries.AddRange(entries);
                    // The recent measurement is cleared inside the loop, as soon as its test
                    // object appears in the list, which is before the bulk delete runs.
                    if (recent.TestObject != null && recent.TestObject.Id == id)
                    {
                        recent.Clear();
                        await _recentService.UpdateRecentMeasurementAsync(recent).ConfigureAwait(false);
                    }
                }

                // NotFound is returned only when none of the IDs matched any document. IDs that
                // match nothing are otherwise ignored.
                if(allEntries.Count == 0)
                    return NotFound();
                
                var success = await BulkDeleteAsync(allEntries).ConfigureAwait(false);

                // Because the delete is a single bulk call, it reports only one success flag, and
                // the log cannot name which IDs failed.
                if (!success)
                {
                    _logger.LogWarning("Unable to delete multiple test objects.");
                    return Problem($"Unable to delete multiple test objects.");
                }

                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to delete multiple test objects.");
                return Problem($"Unable to delete multiple test objects.");
            }
        }

        [HttpGet("info")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<ListResultDto<TestObjectInfoDto>>> ListAllAsync()
        {
            try
            {
                var query = new MangoQuery()
                    .AddSelector(selector =>
                    {
                        // The anchored pattern accepts only IDs made of the prefix followed by
                        // digits. For example, testobject_42 matches, but testobject_42_x does
                        // not, so longer IDs that merely start with a test object ID are excluded
                        // from the list.
                        selector.AddInstruction(new MangoQueryOperatorValuePair("_id", "^testobject_\\d+$", "$regex"));
                        return selector;
                    })
                    .SetFields(TestObjectInfoFields);

                var all = await _repositoryService.FindDocumentsAsync<TestObjectInfoDto>(query.ToString()).ConfigureAwait(false);
                // No pagination is applied. The total count equals the number of returned items,
                // and the list is ordered by most recently modified first.
                var page = new ListResultDto<TestObjectInfoDto>(all.OrderByDescending(x => x.ModifiedAt).ToList(), all.Length);
                return Ok(page);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to get test objects list.");
                return Problem("Unable to get test objects list.");
            }
        }

        [HttpPost("info-filtered")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<ListResultDto<TestObjectInfoDto>>> FilterAsync([FromBody] RequestDto<TestObjectFilterDto> filter)
        {
            try
            {
                var query = new MangoQuery()
                    .AddSelector(selector =>
                    {
                        // Same ID restriction as ListAllAsync, so only test object documents are
                        // candidates before the optional filters narrow them.
                        selector.AddInstruction(new MangoQueryOperatorValuePair("_id", "^testobject_\\d+$", "$regex"));

                        // Selected kinds are joined into a regex alternation. For example, kinds
                        // [a, b] become the pattern a|b.
                        if (filter.Filter?.Kinds != null && filter.Filter.Kinds.Count > 0)
                        {
                            var regex = String.Join('|', filter.Filter.Kinds);
                            selector.AddInstruction(new MangoQueryOperatorValuePair("kind", regex, "$regex"));
                        }

                        if (!string.IsNullOrEmpty(filter.Filter?.Search))
                        {
                            // The search text is escaped so that regex metacharacters typed by the
                            // user match literally.
                            var sanitizedSearch = MangoQuery.EscapeRegex(filter.Filter.Search);

                            // The search condition holds if any one of name, configuration or
                            // serial number matches.
                            selector.AddOr(or =>
                            {
                                or.AddInstruction(new MangoQueryOperatorValuePair("name", sanitizedSearch, "$regex-dummy"));
                                or.AddInstruction(new MangoQueryOperatorValuePair("configuration", sanitizedSearch, "$regex-dummy"));
                                or.AddInstruction(new MangoQueryOperatorValuePair("serialNumber", sanitizedSearch, "$regex-dummy"));
                                return or;
                            });
                        }

                        return selector;
                    })
                    .SetFields(TestObjectInfoFields)
                    .SetPagination(filter.PageIndex, filter.PageSize);

                // The returned count passed to ListResultDto below is the length of this fetched
                // result.
                var allEntries = await _repositoryService.FindDocumentsAsync<TestObjectInfoDto>(query.ToString()).ConfigureAwait(false);

                // Sorting happens in memory on the fetched entries, after the repository query has
                // returned.
                IQueryable<TestObjectInfoDto> sorted = allEntries.AsQueryable();
                // The Sort value has the form field:direction. A null filter or sort, or any
                // string not listed here, falls back to newest modified first.
                switch (filter.Filter?.Sort)
                {
                    case "modified_at:asc":
                        sorted = sorted.OrderBy(x => x.ModifiedAt);
                        break;
                    case "modified_at:desc":
                        sorted = sorted.OrderByDescending(x => x.ModifiedAt);
                        break;
                    case "name:asc":
                        // Id is the tiebreaker, so entries with equal names keep a fixed order
                        // between requests.
                        sorted = sorted
                            .OrderBy(x => x.Name)
                            .ThenBy(x => x.Id);
                        break;
                    case "name:desc":
                        sorted = sorted
                            .OrderByDescending(x => x.Name)
                            .ThenByDescending(x => x.Id);
                        break;
                    case "configuration:asc":
                        // Same as the name sort: Id breaks ties between equal configuration
                        // values.
                        sorted = sorted
                            .OrderBy(x => x.Configuration)
                            .ThenBy(x => x.Id);
                        break;
                    case "configuration:desc":
                        sorted = sorted
                            .OrderByDescending(x => x.Configuration)
                            .ThenByDescending(x => x.Id);
                        break;
                    default:
                        sorted = sorted.OrderByDescending(x => x.ModifiedAt);
                        break;
                }
                var page = new ListResultDto<TestObjectInfoDto>(sorted.ToList(), allEntries.Length);

                return Ok(page);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to get test object's list.");
                return Problem("Unable to get test object's list.");
            }
        }

        [HttpPost("{id}/clone")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<TestObjectModel>> CloneAsync([FromRoute] string id)
        {
            // The ID is decoded before the try block, but it is validated inside the try block, so
            // an invalid ID still gets a validation response.
            var decodedTestObjectId = HttpUtility.UrlDecode(id);

            try
            {
                if (string.IsNullOrWhiteSpace(decodedTestObjectId))
                {
                    _logger.LogWarning($"Invalid test object's ID: '{id}'.");
                    return ValidationProblem("Invalid ID.");
                }

                var testObject = await _repositoryService.GetDocumentAsync<TestObjectModel>(decodedTestObjectId, true).ConfigureAwait(false);
                if (testObject == null)
                    return NotFound();

                // The clone is only returned to the caller. This endpoint does not store it; a
                // caller could persist it through CreateOrUpdateAsync.
                var cloned = testObject.Clone();

                return Ok(cloned);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to clone test object.");
                return Problem("Unable to clone test object.");
            }
        }

        [HttpPost("{id}/add-inspection")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<InspectionModel>> AddInspectionAsync([FromRoute] string id, [FromBody] InspectionModel inspection)
        {
            var decodedTestObjectId = HttpUtility.UrlDecode(id);

            try
            {
                if (string.IsNullOrWhiteSpace(decodedTestObjectId))
                {
                    _logger.LogWarning($"Create inspection called with invalid test object's ID: '{id}'.");
                    return ValidationProblem("Invalid test object's ID.");
                }

                // The server assigns inspection IDs, so a request that already carries one is
                // rejected.
                if (!string.IsNullOrWhiteSpace(inspection.Id))
                {
                    _logger.LogWarning($"New inspection should not have an ID.");
                    return ValidationProblem("Invalid inspection's ID.");
                }

                // The parent test object must exist; it is also stored in the new recent
                // measurement below.
                var testObject = await _repositoryService.GetDocumentAsync<TestObjectModel>(decodedTestObjectId, true).ConfigureAwait(false);
                if (testObject == null)
                    return NotFound();

                var currentTimestamp = DateTimeOffset.Now;
                // The inspection ID is derived from the parent test object ID plus the current
                // timestamp, and the same timestamp initializes the base fields.
                var inspectionId = RepositoryHelpers.CreateInspectionDocumentId(decodedTestObjectId, currentTimestamp);

                inspection.InitializeDocumentBaseFields(inspectionId, currentTimestamp);

                // Set current local device info to device that were used for this inspection
                if(string.IsNullOrEmpty(inspection.DeviceSerialNumber))
                {
                    inspection.DeviceType = _deviceInfo.Type;
                    inspection.DeviceSerialNumber = _deviceInfo.SerialNumber;
                }

                var result = await AddDocumentAsync(inspection)
                    .ConfigureAwait(false);

                // Update recent measurement
                if (result.Result is OkObjectResult)
                {
                    var recent = new RecentMeasurement
                    {
                        LastMeasurementTime = DateTimeOffset.Now,
                        TestObject = testObject,
                        Inspection = inspection,
                        TestPlanIndex = 0,
                        MeasurementMethodIndex = 0
                    };
                    await _recentService.UpdateRecentMeasurementAsync(recent).ConfigureAwait(false);
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to create inspection.");
                return Problem("Unable to create inspection.");
            }
        }

        [HttpPost("{id}/template")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<TemplateModel>> CreateTemplateFromTestObjectAsync([FromRoute] string id)
        {
            try
            {
                var decodedTestObjectId = HttpUtility.UrlDecode(id);
                if (string.IsNullOrWhiteSpace(decodedTestObjectId))
                {
                    _logger.LogWarning($"Invalid test object's ID: '{id}'.");
                    return ValidationProblem("Invalid ID.");
                }
                var testObject = await _repositoryService.GetDocumentAsync<TestObjectModel>(decodedTestObjectId, true).ConfigureAwait(false);
                if (testObject == null)
                    return NotFound();

                // The template is built from the last entry in InspectionIds. If that list is
                // empty, Last throws and the catch block returns Problem.
                var inspection = await _repositoryService.GetDocumentAsync<InspectionModel>(testObject.InspectionIds.Last(), true).ConfigureAwait(false);

                if (inspection == null)
                    return NotFound();

                var result = testObject.CreateTemplate(inspection);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to create template.");
                return Problem("Unable to create template.");
            }
        }

        // Create default test plans based on test object
        [HttpPost("default-testplans")]
        [ProducesResponseType(200)]
        public ActionResult<TestPlan[]> GetDefaultTestPlansForTestObject([FromBody] TestObjectModel testObject)
        {
            try
            {
                // Works on the test object in the request body, so it need not be stored. The
                // plans are limited to the options the license service currently reports as valid.
                var result = testObject.CreateDefaultTestPlans(_licenseService.GetValidOptions()).ToArray();

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to create default test plans.");
                return Problem("Unable to create default test plans.");
            }
        }

        // Return all measurement methods that are available for each
        // measurement method of a test object
        [HttpGet("{id}/all-methods")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<TestPlan[]>> GetAllMethodsForTestObjectIdAsync([FromRoute] string id)
        {
            try
            {
                var decodedTestObjectId = HttpUtility.UrlDecode(id);
                if (string.IsNullOrWhiteSpace(decodedTestObjectId))
                {
                    _logger.LogWarning($"Invalid test object's ID: '{id}'.");
                    return ValidationProblem("Invalid ID.");
                }
                var testObject = await _repositoryService.GetDocumentAsync<TestObjectModel>(decodedTestObjectId, true).ConfigureAwait(false);
                if (testObject == null)
                    return NotFound();

                // Unlike the default-testplans endpoint, this loads the stored test object by ID
                // and builds full plans from it, filtered by the same licensed options.
                var result = testObject.CreateFullTestPlans(_licenseService.GetValidOptions()).ToArray();
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to get default test plans.");
                return Problem("Unable to get default test plans.");
            }
        }

        [HttpGet("{id}/inspections")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<InspectionModel[]>> GetTestObjectInspectionsAsync(string id)
        {
            var decodedTestObjectId = HttpUtility.UrlDecode(id);
            // This lookup passes only the ID, unlike the other lookups in this class, which also
            // pass true.
            var testObject = await _repositoryService.GetDocumentAsync<TestObjectModel>(decodedTestObjectId).ConfigureAwait(false);
            if (testObject != null)
            {
                var inspections = await _repositoryService.GetDocumentsAsync<InspectionModel>(testObject.InspectionIds, true).ConfigureAwait(false);
                // The inspections are returned newest first, by creation time.
                return inspections.OrderByDescending(x => x.CreatedAt).ToArray();
            }
            return NotFound();
        }

        [HttpGet("recent-measurement")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<RecentMeasurement>> GetRecentMeasurementAsync()
        {
            try
            {
                // This reads through the awaited service call, while the other handlers use the
                // synchronous cached copy.
                var recent = await _recentService.GetRecentMeasurementAsync().ConfigureAwait(false);
                return Ok(recent);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to get recent measurement.");
                return Problem($"Unable to get recent measurement.");
            }
        }

        /// <summary>
        /// Returns only the _id and _rev of every document whose ID begins with the given ID, which
        /// is what a bulk delete needs. Blank input is rejected with an ArgumentException. Query
        /// failures are logged and then rethrown, so the calling endpoint's catch block produces
        /// the HTTP response.
        /// </summary>
        private async Task<CouchDbEntry[]> GetTestObjectDocumentIdsAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException($"Value cannot be null or whitespace.", nameof(id));

            try
            {
                // The ID is escaped so that it is matched as a literal prefix by the regex that
                // follows.
                var escapedId = MangoQuery.EscapeRegex(id);
                var query = new MangoQuery()
                    .AddSelector(selector =>
                    {
                        selector.AddInstruction(new MangoQueryOperatorValuePair("_id", $"^{escapedId}.*", "$regex"));
                        return selector;
                    })
                    .SetFields(new string[] { "_id", "_rev" });

                return await _repositoryService.FindDocumentsAsync<CouchDbEntry>(query.ToString()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to get test object document Ids.");
                throw;
            }
        }
    }
}
