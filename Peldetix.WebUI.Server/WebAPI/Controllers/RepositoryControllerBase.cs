/*
 * Provides a generic base for Web API controllers that turn document repository calls into HTTP
 * results for types derived from DocumentBase. Derived controllers supply a logger and repository
 * service, then call the protected helpers. Add and update check the basic fields and share the
 * private put path. Get-by-id and delete check the id first. The two bulk deletes resolve ids to
 * entries and submit them in one bulk edit. Repository exceptions are caught, logged as warnings
 * and turned into a Problem result or false instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.Service.Repository.CouchDb;

namespace Peldetix.WebUI.Server.WebAPI.Controllers;

public class RepositoryControllerBase<T> : ControllerBase where T : DocumentBase
{
    private readonly ILogger _logger;

    private readonly IRepositoryService _repositoryService;

    protected RepositoryControllerBase(ILogger logger, IRepositoryService repositoryService)
    {
        _logger = logger;
        _repositoryService = repositoryService;
    }

    /// <summary>
    /// Blank or whitespace ids get a 400 validation problem. Passing false below makes a missing
    /// document a 404 rather than a 200 with no body.
    /// </summary>
    protected async Task<ActionResult<T>> GetByIdAsync(string id)
    {
        if ( string.IsNullOrWhiteSpace(id))
        {
            _logger.LogWarning($"Get called with invalid document Id: '{id}'.");
            return ValidationProblem("Invalid Id.");
        }

        return await GetDocumentAsync<T>(id, false).ConfigureAwait(false);
    }


    /// <summary>
    /// An empty sequence returns true without calling the repository. Each entry is rebuilt from
    /// its Id and Revision with true as the third argument, and the list goes in one BulkEditAsync
    /// call.
    /// </summary>
    protected async Task<bool> BulkDeleteAsync(IEnumerable<CouchDbEntry> entries)
    {
        if (!entries.Any()) return true;

        try
        {
            var entriesToDelete = entries.Select(x => new CouchDbEntry(x.Id, x.Revision, true)).ToList();
            var result = await _repositoryService.BulkEditAsync(entriesToDelete).ConfigureAwait(false);

            // Success needs one Ok result per entry sent: sending 3 entries and getting 2 Ok
            // results returns false.
            if (result.Count(doc => doc.Ok == true) != entriesToDelete.Count)
            {
                _logger.LogWarning("Not all documents could have been deleted.");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to delete documents");
            return false;
        }
    }

    /// <summary>
    /// Looks up the current entries for the ids and hands them to the entry overload; a failed
    /// lookup is logged and reported as false.
    /// </summary>
    protected async Task<bool> BulkDeleteAsync(IEnumerable<string> ids)
    {
        if (!ids.Any()) return true;
        try
        {
            var entries = await _repositoryService.GetAllDocEntriesAsync(ids).ConfigureAwait(false);
            return await BulkDeleteAsync(entries).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to delete documents");
            return false;
        }
    }

    protected async Task<ActionResult<TDoc>> AddDocumentAsync<TDoc>(TDoc document) where TDoc : DocumentBase
    {
        try
        {
            // A new document must carry an Id and a Guid and no Revision. The revision comes back
            // from the put.
            if (string.IsNullOrWhiteSpace(document.Id) || !document.Guid.HasValue)
                return ValidationProblem("Missing basic document fields.");

            if (document.Revision != null)
                return ValidationProblem("Revision must be null for new document.");

            return await PutDocumentAsync(document).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to add document. Id='{document.Id}'.");
            return Problem("Unable to add document.");
        }
    }

    protected async Task<ActionResult<TDoc>> UpdateDocumentAsync<TDoc>(TDoc document) where TDoc : DocumentBase
    {
        try
        {
            // Unlike add, an update also needs the existing Revision.
            if (string.IsNullOrWhiteSpace(document.Id) || string.IsNullOrWhiteSpace(document.Revision) || !document.Guid.HasValue)
                return ValidationProblem("Missing basic document fields.");

            // ModifiedAt is stamped with the server's local time and offset before the document is
            // stored.
            document.ModifiedAt = DateTimeOffset.Now;

            return await PutDocumentAsync(document).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to update document. Id='{document.Id}'.");
            return Problem("Unable to update document.");
        }
    }

    protected async Task<ActionResult> DeleteDocumentAsync(string id, bool ignoreNotFound = false)
    {
        if ( string.IsNullOrWhiteSpace(id))
            return ValidationProblem("Invalid Id");

        try
        {
            var success = await _repositoryService.DeleteDocumentAsync(id).ConfigureAwait(false);

            // A false result from the repository maps to 404 unless ignoreNotFound is set, in
            // which case deleting a missing document still returns 200.
            return success || ignoreNotFound ? Ok() : NotFound();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to delete document '{id}'");
            return Problem("Unable to delete document.");
        }
    }

    private async Task<ActionResult<TDoc>> GetDocumentAsync<TDoc>( string id, bool returnNullIfNotFound) where TDoc : DocumentBase
    {
        if ( string.IsNullOrWhiteSpace(id))
            return ValidationProblem("Invalid Id");

        try
        {
            var document = await _repositoryService.GetDocumentAsync<T>(id, true).ConfigureAwait(false);

            // When nothing is found, returnNullIfNotFound chooses between a 200 with a null body
            // and a 404.
            return document == null ? returnNullIfNotFound ?  Ok(null) : NotFound() : Ok(document);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to get document '{id}'");
            return Problem("Unable to get document.");
        }
    }

    private async Task<ActionResult<TDoc>> PutDocumentAsync<TDoc>(TDoc document) where TDoc : DocumentBase
    {
        var documentId = document.Id;
        if (string.IsNullOrWhiteSpace(documentId))
            return ValidationProblem("Invalid document Id");

        try
        {
            var revision = await _repositoryService.PutDocumentAsync(document, true).ConfigureAwait(false);
            // A null revision from the repository is treated as a failed write.
            if( revision == null)
                return Problem("Unable to add or update document.");

            // The returned revision is written back onto the document, so the copy sent to the
            // caller holds the revision needed for a later update.
            document.Revision = revision;
            return Ok(document);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Unable to add or update document '{documentId}'");
            return Problem("Unable to add or update document.");
        }
    }
}
