/*
 * Serves HTTP endpoints for test templates kept as documents in a repository and queried with
 * Mango selectors. Route ids are URL-decoded, then passed to the base class helpers for get, add,
 * update and delete, or straight to the repository service. On creation the template gets a
 * timestamp-based id and, if it has no test plans, default plans built from the licensed options.
 * The listing endpoints select documents whose _id is "template_" followed by digits and project a
 * fixed field set; the filtered listing then sorts the fetched page in memory. Most handlers catch
 * exceptions, log a warning and return a generic Problem response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Peldetix.Measurement;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Factory;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.Service.Repository.Helpers;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;
using System.Web;

namespace Peldetix.WebUI.Server.WebAPI.Controllers;

[Route("api/v1/templates")]
[ApiController]
public class TemplatesController : RepositoryControllerBase<TemplateModel>
{
    private readonly ILogger<TemplatesController> _logger;
    private readonly IRepositoryService _repositoryService;
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Projection used by both info listings. FilterAsync filters and sorts in memory on name,
    /// created_at, testObject.configuration, isFavorite and _id, so those fields must stay in this
    /// list.
    /// </summary>
    private readonly string[] TemplateInfoFields = new[] { "_id", "_rev",
        "name",
        "testObject.kind",
        "testObject.configuration",
        "testObject.model",
        "isFavorite",
        "created_at" };

    public TemplatesController(
        ILogger<TemplatesController> logger,
        IRepositoryService repositoryService,
        ILicenseService licenseService) : base(logger, repositoryService)
    {
        _logger = logger;
        _repositoryService = repositoryService;
        _licenseService = licenseService;
    }

    [HttpGet("{id}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<TemplateModel>> GetAsync([FromRoute] string id)
    {
        try
        {
            // The id is URL-decoded before lookup, so an encoded id reaches the repository in
            // plain form. Any exception is logged with the raw id, and the client gets a message
            // without details.
            var decodedId = HttpUtility.UrlDecode(id);
            return await GetByIdAsync(decodedId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to get template. Id='{id}'.");
            return Problem($"Unable to get template.");
        }
    }

    [HttpPost]
    [HttpPut]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<TemplateModel>> CreateOrUpdateAsync([FromBody] TemplateModel template)
    {
        try
        {
            // An empty or whitespace Id selects the create path; any other value is treated as an
            // update. POST and PUT both reach this branch logic.
            if (string.IsNullOrWhiteSpace(template.Id))
            {
                //Create new template
                DateTimeOffset currentDateTime = DateTimeOffset.Now;
                // One timestamp feeds both the document id and the base fields, so the two agree.
                string documentId = RepositoryHelpers.CreateTemplateDocumentId(currentDateTime);

                // Plans the client sends are kept as they are. Only an empty array is replaced
                // with defaults, limited to the options the license service reports as valid.
                if (template.TestPlans.Length == 0)
                {
                    //Tricky part: only create measurement methods from TestPlans are licensed 
                    var plans = template.TestObject.CreateDefaultTestPlans(_licenseService.GetValidOptions())
                        .ToArray();
                    template.TestPlans = plans;
                }
                // The base fields are set before the add, so the stored document carries its new
                // id and timestamp.
                template.InitializeDocumentBaseFields(documentId, currentDateTime);
                // The configuration name and version are stamped only on the create path; updates
                // skip them.
                template.TestObject.UpdateConfigurationName();
                template.TestObject.SetCurrentVersion();
                return await AddDocumentAsync(template).ConfigureAwait(false);
            }
            else
            {
                //Update existing template
                return await UpdateDocumentAsync(template).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // On the create path Id is still blank here, so the log shows an empty id.
            _logger.LogWarning(ex, $"Unable to save template. Id='{template.Id}'.");
            return Problem($"Unable to save template.");
        }
    }

    [HttpPost("all-methods")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult<TestPlan[]> GetAllMethodsForTemplate([FromBody] TemplateModel template)
    {
        try
        {
            // Builds the full plan set for the licensed options rather than the defaults. The
            // template is only read; nothing is saved.
            var plans = template.TestObject.CreateFullTestPlans(_licenseService.GetValidOptions())
                .ToArray();
            return Ok(plans);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to create full test plans.");
            return Problem($"Unable to create full test plans.");
        }
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> DeleteAsync([FromRoute] string id)
    {
        // This handler has no try block, so exceptions go to the pipeline instead of becoming a
        // Problem response.
        var decodedId = HttpUtility.UrlDecode(id);

        // Asks the base helper to ignore a missing document instead of treating it as an error.
        return await DeleteDocumentAsync(decodedId, ignoreNotFound: true).ConfigureAwait(false);
    }

    [HttpPost("batchDelete")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> BatchDeleteAsync([FromBody] DocumentIdsDto ids)
    {
        try
        {
            // An empty list returns Ok without touching the repository.
            if (ids.Ids.Count == 0)
            {
                return Ok();
            }

            foreach (var id in ids.Ids)
            {
                // A single blank id rejects the whole batch before any delete runs, so nothing is
                // removed.
                if (string.IsNullOrWhiteSpace(id))
                {
                    _logger.LogWarning($"BatchDelete called with invalid document Id: '{id}'.");
                    return ValidationProblem("Invalid Id.");
                }
            }

            var result = await BulkDeleteAsync(ids.Ids).ConfigureAwait(false);
            // A false result from the bulk delete becomes a Problem response.
            if (result == false)
            {
                _logger.LogWarning($"Unable to delete multiple templates.");
                return Problem($"Unable to delete multiple templates.");
            }
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to delete multiple templates.");
            return Problem($"Unable to delete multiple templates.");
        }
    }

    [HttpGet("info")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<ListResultDto<TemplateInfoDto>>> ListAllAsync()
    {
        try
        {
            var queryString = new MangoQuery()
                .AddSelector(selector => {
                    // The anchored pattern matches "template_" plus one or more digits:
                    // "template_42" matches, "template_" and "template_42x" do not.
                    selector.AddInstruction(new MangoQueryOperatorValuePair("_id", @"^template_\d+$", "$regex"));
                    return selector;
                })
                .SetFields(TemplateInfoFields)
                .ToString();

            var data = await _repositoryService.FindDocumentsAsync<TemplateInfoDto>(queryString).ConfigureAwait(false);
            // No pagination is applied here, so the total count equals the number of returned
            // items.
            var templates = new ListResultDto<TemplateInfoDto>(data.ToList(), data.Length);

            return Ok(templates);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to get templates.");
            return Problem($"Unable to get templates.");
        }
    }

    [HttpPost("info-filtered")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<ListResultDto<TemplateInfoDto>>> FilterAsync([FromBody] RequestDto<TemplateFilterDto> filter)
    {
        try
        {
            var queryString = new MangoQuery()
                .AddSelector(selector => {
                    selector.AddInstruction(new MangoQueryOperatorValuePair("_id", @"^template_\d+$", "$regex"));
                    // Each kind is escaped and the results are joined into one alternation, e.g.
                    // kinds A and B give "A|B". The pattern is not anchored, so any kind
                    // containing A or B matches.
                    if (filter.Filter?.Kinds != null && filter.Filter.Kinds.Count > 0)
                    {
                        selector.AddInstruction(
                            new MangoQueryOperatorValuePair(
                                "testObject.kind",
                                string.Join('|', filter.Filter.Kinds.Select(MangoQuery.EscapeRegex)), "$regex"));
                    }
                    if (!string.IsNullOrEmpty(filter.Filter?.Search))
                    {
                        // Escaping makes regex metacharacters in the user's text match literally.
                        var sanitizedSearch = MangoQuery.EscapeRegex(filter.Filter.Search);
                        // Both conditions sit in an OR, so a match on either name or configuration
                        // is enough.
                        selector.AddOr(or => {
                            or.AddInstruction(new MangoQueryOperatorValuePair(
                                "name", sanitizedSearch, "$regex-dummy"));
                            or.AddInstruction(new MangoQueryOperatorValuePair(
                                "testObject.configuration",
                                sanitizedSearch, "$regex-dummy"));
                            return or;
                        });
                    }
                    return selector;
                })
                .SetFields(TemplateInfoFields)
                .SetPagination(filter.PageIndex, filter.PageSize)
                .ToString();

            var data = await _repositoryService.FindDocumentsAsync<TemplateInfoDto>(queryString).ConfigureAwait(false);
            var templatesQuery = data.AsQueryable();
            // OnlyFavorites drops non-favorites from the page and orders by name, ignoring Sort.
            if (filter.Filter?.OnlyFavorites == true)
            {
                templatesQuery = templatesQuery
                    .Where(x => x.IsFavorite == true)
                    .OrderBy(x => x.Name);
            }
            else
            {
                // A null or unknown Sort falls back to newest first. For name and configuration
                // sorts, Id breaks ties so equal values keep a fixed order.
                templatesQuery = filter.Filter?.Sort switch
                {
                    "created_at:asc" => templatesQuery.OrderBy(x => x.CreatedAt),
                    "created_at:desc" => templatesQuery.OrderByDescending(x => x.CreatedAt),
                    "name:asc" => templatesQuery.OrderBy(x => x.Name).ThenBy(x => x.Id),
                    "name:desc" => templatesQuery.OrderByDescending(x => x.Name).ThenByDescending(x => x.Id),
                    "configuration:asc" => templatesQuery.OrderBy(x => x.TestObject.Configuration).ThenBy(x => x.Id),
                    "configuration:desc" => templatesQuery.OrderByDescending(x => x.TestObject.Configuration).ThenByDescending(x => x.Id),
                    _ => templatesQuery.OrderByDescending(x => x.CreatedAt),
                };
            }

            // Unlike ListAllAsync, no total count is passed here.
            var templates = new ListResultDto<TemplateInfoDto>(templatesQuery.ToList());
            return Ok(templates);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to get template's list.");
            return Problem($"Unable to get template's list.");
        }
    }

    [HttpPost("{id}/clone")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<TemplateModel>> CloneAsync([FromRoute] string id)
    {
        var decodedId = HttpUtility.UrlDecode(id);

        try
        {
            // A blank id after decoding is rejected as a validation problem before any repository
            // call.
            if (string.IsNullOrWhiteSpace(decodedId))
            {
                _logger.LogWarning($"Invalid template's ID: '{id}'.");
                return ValidationProblem("Invalid ID.");
            }

            var model = await _repositoryService.GetDocumentAsync<TemplateModel>(decodedId).ConfigureAwait(false);
            if (model is null)
            {
                return NotFound();
            }
            // The clone is only returned to the caller; it is not written to the repository here.
            var clone = model.Clone();
            return Ok(clone);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to clone template.");
            return Problem($"Unable to clone template.");
        }
    }
}
