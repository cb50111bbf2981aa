/*
 * Reads and writes documents and attachments in a CouchDB database over HTTP. All requests go
 * through one Flurl client and carry basic-auth credentials, and an in-memory cache sits in front
 * of single-document and attachment reads. Documents are cached under their ID as JsonElement
 * snapshots, and an Undefined element marks a document the database did not have. Each document's
 * attachments are cached in a separate dictionary under a tuple key, and one semaphore guards
 * changes to every such dictionary. Document writes and deletes drop the cached entries, while
 * attachment uploads write the cache first and drop the entry again if the upload fails. Bulk,
 * find and all-docs calls read the database directly, and of these only BulkGetAsync stores
 * results.
 */
using System.Collections;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Flurl.Http;
using Flurl.Http.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Peldetix.Service.Models;
using Peldetix.Service.Repository.CouchDb;

namespace Peldetix.Service.Repository;

public class RepositoryService : IRepositoryService
{
	private readonly ILogger<RepositoryService> _logger;
	private readonly CouchDbConfig _configuration;
	private readonly IFlurlClient _flurlClient;
	private readonly IMemoryCache _cache;

	/// <summary>
	/// One semaphore is shared by every document's attachment dictionary, because Dictionary is not
	/// safe for concurrent changes. It is held across the HTTP fetch of a missing attachment, so
	/// every attachment cache read or write waits for that request.
	/// </summary>
	private readonly SemaphoreSlim _attachmentCacheLock = new(1, 1);

	/// <summary>
	/// Copies the shared model options and adds WhenWritingNull, so null properties are left out of
	/// request bodies and cached JSON. The same options deserialize cached elements.
	/// </summary>
	private readonly JsonSerializerOptions JsonOptions = new(ModelSerialization.DefaultJsonSerializerOptions)
	                                                     {
		                                                     DefaultIgnoreCondition = JsonIgnoreCondition
			                                                     .WhenWritingNull
	                                                     };

	public RepositoryService(ILogger<RepositoryService> logger, IOptions<CouchDbConfig> configuration,
	                         RepositoryCache cache)
	{
		_logger = logger;
		// Documents and attachment dictionaries share this cache and are kept apart by key type: a
		// string ID versus a tuple.
		_cache = cache.Cache;
		_configuration = configuration.Value;
		// OnError runs for failed calls before Flurl throws; statuses allowed through
		// AllowHttpStatus do not count as failures.
		_flurlClient = new FlurlClient(_configuration.DatabaseUrl)
		               .WithSettings(
			               settings =>
			               {
				               settings.JsonSerializer = new DefaultJsonSerializer(JsonOptions);
			               })
		               .OnError(HandleFlurlErrorAsync);
	}

	/// <summary>
	/// Adds the response body to the exception's Data under "Response Body", so whoever logs the
	/// exception sees the database's reply. A call that failed without a response, such as a
	/// connection error, is left as it is. If reading the body fails, or Data.Add finds the key
	/// already present, a warning is logged. In every case the original exception still propagates.
	/// </summary>
	private async Task HandleFlurlErrorAsync(FlurlCall call)
	{
		if (call.Response == null)
			return;

		try
		{
			var responseBody = call.Response == null ? string.Empty : await call.Response.GetStringAsync().ConfigureAwait(false);

			call.Exception.Data.Add("Response Body", responseBody);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Unable to get repository error response.");
		}
	}

	private IFlurlRequest GetBasisRequest()
	{
		return _flurlClient.Request().WithBasicAuth(_configuration.Username, _configuration.Password);
	}

	/// <summary>
	/// The ID is URL-encoded so characters such as '/' or '?' stay inside one path segment instead
	/// of adding path levels or a query.
	/// </summary>
	private IFlurlRequest GetDocumentRequest(string documentId)
	{
		if (string.IsNullOrWhiteSpace(documentId))
			throw new ArgumentException("Invalid document ID", nameof(documentId));

		return GetBasisRequest().AppendPathSegment(HttpUtility.UrlEncode(documentId));
	}

	private Task<IFlurlResponse> RequestDocumentAsync(string documentId, bool retrieveAttachments)
	{
		// 404 is allowed so callers can test for a missing document instead of catching an
		// exception; other non-success statuses still throw.
		var request = GetDocumentRequest(documentId).WithHeader("Accept", "application/json").AllowHttpStatus(404);

		// With attachments=true CouchDB puts the attachment bodies inline in the document JSON.
		if (retrieveAttachments)
			request = request.SetQueryParam("attachments", "true");

		return request.GetAsync();
	}

	/// <summary>
	/// The attachment name is appended as it is, without the UrlEncode step used for the document
	/// ID.
	/// </summary>
	private Task<IFlurlResponse> RequestAttachmentAsync(string documentId, string attachmentName)
	{
		return GetDocumentRequest(documentId)
		       .AppendPathSegment(attachmentName)
		       .AllowHttpStatus(404)
		       .GetAsync();
	}

	/// <summary>
	/// Makes sure the database keeps a revision limit of 1 and reports whether the check worked.
	/// Any value other than 1 is overwritten with a PUT of "1". The method returns false on an
	/// empty body and on any exception, including a body int.Parse rejects, such as "abc".
	/// </summary>
	public async Task<bool> CheckDatabaseAsync()
	{
		try
		{
			// The same request object serves both the GET and the PUT.
			var requestRevs = GetBasisRequest().AppendPathSegment("_revs_limit");

			var content = await requestRevs.GetStringAsync().ConfigureAwait(false);
			using var stringReader = new StringReader(content);

			// Only the first line is read; null means the body was empty.
			var revisionLimit = await stringReader.ReadLineAsync().ConfigureAwait(false);
			if (revisionLimit == null)
				return false;

			if (int.Parse(revisionLimit) != 1)
			{
				var newValue = new StringContent("1");
				await requestRevs.PutAsync(newValue).ConfigureAwait(false);
				_logger.LogInformation("Database revision limit has been corrected.");
			}

			return true;
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Unable to check database revision limit.");

			return false;
		}
	}

	public Task<T> GetDocumentAsync<T>(string documentId) where T : IRepositoryEntry
	{
		return GetDocumentAsync<T>(documentId, false);
	}

	public Task<T> GetDocumentAsync<T>(string documentId, bool returnNullIfNotFound) where T : IRepositoryEntry
	{
		return GetDocumentFromCacheAsync<T>(documentId, returnNullIfNotFound);
	}

	/// <summary>
	/// Reads through the cache, keyed by the plain document ID. On a miss it fetches the document
	/// without attachments and caches whatever element results. A 404, or any accepted status other
	/// than 200, is cached as an Undefined marker. Later calls for that ID then skip the database
	/// until the entry expires or is removed. Each call deserializes a new T, so callers never
	/// share an instance.
	/// </summary>
	private async Task<T> GetDocumentFromCacheAsync<T>(string documentId, bool returnNullIfNotFound)
		where T : IRepositoryEntry
	{
		var result = await _cache
		                   .GetOrCreateAsync(
			                   documentId,
			                   async cacheEntry =>
			                   {
				                   // Matches DefaultCacheEntryOptions; a size must be set whenever
				                   // the cache has a size limit.
				                   cacheEntry.SlidingExpiration = DefaultCacheEntryOptions.SlidingExpiration;
				                   cacheEntry.Size = DefaultCacheEntryOptions.Size;

				                   var response = await RequestDocumentAsync(documentId, false).ConfigureAwait(false);

				                   if (response.ResponseMessage.StatusCode == HttpStatusCode.NotFound)
					                   return default;

				                   if (response.ResponseMessage.StatusCode == HttpStatusCode.OK)
					                   return await response.GetJsonAsync<JsonElement>().ConfigureAwait(false);

				                   return default;
			                   })
		                   .ConfigureAwait(false);

		if (result.ValueKind == JsonValueKind.Undefined)
		{
			if (returnNullIfNotFound)
				return default;

			throw new DocumentNotFoundException($"Document not found: '{documentId}'.");
		}

		return JsonSerializer.Deserialize<T>(result, JsonOptions);
	}

	public Task<T> GetDocumentWithAttachmentsAsync<T>(string attachmentsId)
	{
		return GetDocumentWithAttachmentsAsync<T>(attachmentsId, false);
	}

	/// <summary>
	/// Always goes to the database. The cached document and its attachment dictionary are dropped
	/// first, and the result is deserialized into T without being cached. Any status other than 200
	/// returns default when returnDefaultIfNotFound is set, and otherwise throws
	/// DocumentNotFoundException.
	/// </summary>
	public async Task<T> GetDocumentWithAttachmentsAsync<T>(string attachmentsId, bool returnDefaultIfNotFound)
	{
		RemoveDocumentFromCache(attachmentsId);

		var response = await RequestDocumentAsync(attachmentsId, true).ConfigureAwait(false);

		if (response.ResponseMessage.StatusCode == HttpStatusCode.OK)
			return await response.GetJsonAsync<T>().ConfigureAwait(false);

		if (returnDefaultIfNotFound)
			return default!;

		throw new DocumentNotFoundException($"Document not found: '{attachmentsId}'.");
	}

	/// <summary>
	/// Passes true, so a missing attachment gives default here instead of
	/// DocumentNotFoundException.
	/// </summary>
	public Task<T> GetJsonAttachmentsAsync<T>(string attachmentsId, string attachmentName)
	{
		return GetJsonAttachmentFromCacheAsync<T>(attachmentsId, attachmentName, true);
	}

	/// <summary>
	/// On a miss the attachment is fetched while the semaphore is held, so two callers cannot fetch
	/// and write the same entry at once. A non-200 reply leaves jsonAttachment as
	/// default(JsonElement), whose ValueKind is Undefined, and that marker is stored too. The
	/// missing attachment is therefore remembered until it is set, removed or the dictionary
	/// expires. Deserializing into T happens after the lock is released.
	/// </summary>
	private async Task<T?> GetJsonAttachmentFromCacheAsync<T>(string attachmentsId, string attachmentName,
	                                                          bool returnNullIfNotFound)
	{
		var cachedAttachments = GetAttachmentsFromCache(attachmentsId);

		// Ensure thread already is refreshing it from the DB
		await _attachmentCacheLock.WaitAsync().ConfigureAwait(false);

		JsonElement jsonAttachment;

		try
		{
			if (!cachedAttachments.TryGetValue(attachmentName, out jsonAttachment))
			{
				var response = await RequestAttachmentAsync(attachmentsId, attachmentName).ConfigureAwait(false);

				if (response.ResponseMessage.StatusCode == HttpStatusCode.OK)
				{
					jsonAttachment = await response.ResponseMessage.Content.ReadJsonFromHttpContentAsync<JsonElement>()
					                               .ConfigureAwait(false);
				}

				cachedAttachments[attachmentName] = jsonAttachment;
			}
		}
		finally
		{
			_attachmentCacheLock.Release();
		}

		if (jsonAttachment.ValueKind == JsonValueKind.Undefined)
		{
			if (returnNullIfNotFound)
				return default;

			throw new DocumentNotFoundException($"Attachment not found: '{attachmentsId}/{attachmentName}'.");
		}

		return JsonSerializer.Deserialize<T>(jsonAttachment, JsonOptions);
	}

	/// <summary>
	/// Uploads content as the named attachment, adding ?rev= only when a revision is given. A 201
	/// Created reply yields the document's new revision. Any other returned status yields null.
	/// </summary>
	public async Task<string?> PutContentAttachmentAsync(HttpContent content, string attachmentsId,
	                                                     string? revision, string attachmentName)
	{
		if (string.IsNullOrWhiteSpace(attachmentsId))
			throw new ArgumentException("Attachments ID is invalid.");

		if (string.IsNullOrWhiteSpace(attachmentName))
			throw new ArgumentException("Attachment name is invalid.");

		var request = GetDocumentRequest(attachmentsId)
		              .AppendPathSegment(attachmentName);

		if (!string.IsNullOrWhiteSpace(revision))
			request = request.SetQueryParam("rev", revision);

		// Stays null when PutAsync throws, which lets the finally block treat a thrown failure
		// like a failed status.
		IFlurlResponse? response = null;
		try
		{
			response = await request.PutAsync(content).ConfigureAwait(false);
		}
		finally
		{
			// A failed upload, thrown or not, drops the name from the attachment cache, so the next
			// read loads what the database holds instead of the unsaved value.
			if (response?.ResponseMessage.StatusCode != HttpStatusCode.Created)
				RemoveAttachmentFromCache(attachmentsId, attachmentName);
		}

		if (response == null || response.ResponseMessage.StatusCode != HttpStatusCode.Created)
			return null;

		var putAnswer = await response.GetJsonAsync<CouchDbPutAnswer>().ConfigureAwait(false);

		return putAnswer.Revision;
	}

	public Task<string?> PutAttachmentAsJsonAsync<T>(T value, string attachmentsId, string? revision,
	                                                 string attachmentName)
	{
		// The cache is written before the request is sent, so readers can see the new value while
		// the upload is still running; a failed upload removes it again.
		SetAttachmentInCache(attachmentsId, attachmentName, value);

		var content = AttachmentHelpers.GetHttpContentFromJson(value);

		return PutContentAttachmentAsync(content, attachmentsId, revision, attachmentName);
	}

	/// <summary>
	/// Follows the same flow as PutAttachmentAsJsonAsync, but the body is compressed JSON while the
	/// cache holds the uncompressed element. The revision is the last parameter here, while in
	/// PutAttachmentAsJsonAsync it is the third.
	/// </summary>
	public async Task<string?> PutAttachmentAsCompressedJsonAsync<T>(T value, string attachmentsId,
	                                                                 string attachmentName, string? attachmentRevision)
	{
		SetAttachmentInCache(attachmentsId, attachmentName, value);

		var content = AttachmentHelpers.GetHttpContentFromCompressedJson(value);

		return await PutContentAttachmentAsync(content, attachmentsId, attachmentRevision, attachmentName)
			       .ConfigureAwait(false);
	}

	/// <summary>
	/// On 200 the attachment is removed from the cache and the revision from the reply is returned.
	/// Any other returned status, including an allowed 404, is logged. The method then returns the
	/// document's current revision from GetRevisionAsync, which is null if the document is gone,
	/// and the cached attachment stays.
	/// </summary>
	public async Task<string?> DeleteAttachmentAsync(string attachmentsId, string? attachmentsRevision,
	                                                 string attachmentName)
	{
		if (string.IsNullOrWhiteSpace(attachmentsId))
			throw new ArgumentException("Attachments ID is invalid.");

		if (string.IsNullOrWhiteSpace(attachmentName))
			throw new ArgumentException("Attachment name is invalid.");

		var request = GetDocumentRequest(attachmentsId)
		              .AllowHttpStatus(404)
		              .AppendPathSegment(attachmentName);

		if (!string.IsNullOrWhiteSpace(attachmentsRevision))
			request = request.SetQueryParam("rev", attachmentsRevision);

		var response = await request.DeleteAsync().ConfigureAwait(false);
		if (response == null || response.ResponseMessage.StatusCode != HttpStatusCode.OK)
		{
			_logger.LogWarning("Unable to delete attachment.");

			return await GetRevisionAsync(attachmentsId).ConfigureAwait(false);
		}

		RemoveAttachmentFromCache(attachmentsId, attachmentName);

		var putAnswer = await response.GetJsonAsync<CouchDbPutAnswer>().ConfigureAwait(false);
		return putAnswer.Revision;
	}

	/// <summary>
	/// Uses a HEAD request and reads the revision from the quoted ETag. For example, an ETag of
	/// "\"3-abc\"" gives 3-abc. A 404 returns null. A 200 without a usable ETag, or any other
	/// returned status, throws DocumentNotFoundException.
	/// </summary>
	public async Task<string?> GetRevisionAsync(string documentId)
	{
		var response = await GetDocumentRequest(documentId).AllowHttpStatus(404).HeadAsync().ConfigureAwait(false);
		if (response.ResponseMessage.StatusCode == HttpStatusCode.NotFound)
			return null;

		string? revision = null;

		if (response.ResponseMessage.StatusCode == HttpStatusCode.OK)
			revision = response.ResponseMessage.Headers.ETag?.Tag.Trim('"');

		return string.IsNullOrWhiteSpace(revision)
			       ? throw new DocumentNotFoundException($"Document revision not found: '{documentId}'.")
			       : revision;
	}

	/// <summary>
	/// Returns raw JSON and bypasses the cache. A 404 always throws, and any other status besides
	/// 200 gives null.
	/// </summary>
	public Task<string?> GetDocumentAsync(string documentId)
	{
		return GetDocumentAsync(documentId, false);
	}

	private async Task<string?> GetDocumentAsync(string documentId, bool retrieveAttachments)
	{
		var response = await RequestDocumentAsync(documentId, retrieveAttachments).ConfigureAwait(false);

		if (response.ResponseMessage.StatusCode == HttpStatusCode.NotFound)
			throw new DocumentNotFoundException($"Document not found: '{documentId}'.");

		return response.ResponseMessage.StatusCode == HttpStatusCode.OK
			       ? await response.GetStringAsync().ConfigureAwait(false)
			       : null;
	}

	/// <summary>
	/// Saves value under value.Id and returns the new revision or null. On 201 with ok and a
	/// revision, value.Revision is updated in place, so the caller's object is ready for its next
	/// write. With addToCache the saved state is also cached again. On 409 the stored revision is
	/// fetched and the put repeated, so the caller's value replaces whatever was stored; this
	/// repeats for as long as conflicts return.
	/// </summary>
	public async Task<string?> PutDocumentAsync<T>(T value, bool addToCache = true) where T : IRepositoryEntry
	{
		var documentId = value.Id;

		if (string.IsNullOrWhiteSpace(documentId))
			throw new ArgumentException("Document has no valid ID.");

		var response = await GetDocumentRequest(documentId).AllowHttpStatus(409).PutJsonAsync(value)
		                                                   .ConfigureAwait(false);

		// Runs for every returned status, 409 included, so no stale copy stays cached.
		RemoveDocumentFromCache(documentId);

		if (response == null)
			return null;

		if (response.ResponseMessage.StatusCode == HttpStatusCode.Created)
		{
			var putAnswer = await response.GetJsonAsync<CouchDbPutAnswer>();
			if (putAnswer.Ok && !string.IsNullOrWhiteSpace(putAnswer.Revision))
			{
				value.Revision = putAnswer.Revision;

				if (addToCache)
					SetDocumentInCache(documentId, value);
			}

			// Returned even when ok is false; in that case value.Revision is not updated and
			// nothing is cached.
			return putAnswer.Revision;
		}

		if (response.ResponseMessage.StatusCode == HttpStatusCode.Conflict)
		{
			// Retry with the current revision
			var revision = await GetRevisionAsync(documentId).ConfigureAwait(false);
			// Null means the document has been deleted since the conflict, so there is nothing to
			// retry against.
			if (revision == null)
				return null;

			value.Revision = revision;
			return await PutDocumentAsync(value, addToCache).ConfigureAwait(false);
		}

		return null;
	}

	/// <summary>
	/// CouchDB deletes only with ?rev=, so the current revision is looked up first. Returns false
	/// when the document is already gone. An allowed 404 on the DELETE itself, such as after a
	/// concurrent delete, also gives false.
	/// </summary>
	public async Task<bool> DeleteDocumentAsync(string documentId)
	{
		RemoveDocumentFromCache(documentId);

		var revision = await GetRevisionAsync(documentId).ConfigureAwait(false);
		if (string.IsNullOrWhiteSpace(revision))
			return false;

		var response = await GetDocumentRequest(documentId).AllowHttpStatus(404).SetQueryParam("rev", revision)
		                                                   .DeleteAsync().ConfigureAwait(false);

		return response.ResponseMessage.IsSuccessStatusCode;
	}

	/// <summary>
	/// Drops every entry from the cache, then sends them all in one _bulk_docs POST. Returns
	/// CouchDB's per-document answers, or an empty array for any returned status other than 201.
	/// Nothing is cached afterwards, so the next read of each entry goes to the database.
	/// </summary>
	public async Task<CouchDbBulkDocsAnswer[]> BulkEditAsync<T>(IEnumerable<T> entries) where T : IRepositoryEntry
	{
		foreach (var entry in entries)
			RemoveDocumentFromCache(entry.Id);

		var body = new CouchDbQuery<T>(entries);
		var response = await GetBasisRequest().AppendPathSegment("_bulk_docs").PostJsonAsync(body)
		                                      .ConfigureAwait(false);

		if (response != null && response.ResponseMessage.StatusCode == HttpStatusCode.Created)
			return await response.GetJsonAsync<CouchDbBulkDocsAnswer[]>().ConfigureAwait(false);

		return Array.Empty<CouchDbBulkDocsAnswer>();
	}

	public async Task<List<TResult>> BulkGetAsync<TEntries, TResult>(IEnumerable<TEntries> entries, bool addToCache = true)
		where TResult : IRepositoryEntry
	{
		var docs = await BulkGetDataAsync<TEntries, TResult>(entries).ConfigureAwait(false);

		if (addToCache)
			SetDocumentsInCache(docs);

		return docs;
	}

	/// <summary>
	/// Results that ConvertResult turns into default, because the document failed or was deleted,
	/// are dropped. The list can therefore be shorter than the request, and it does not say which
	/// entries were missing.
	/// </summary>
	public async Task<List<TResult>> BulkGetDataAsync<TEntries, TResult>(IEnumerable<TEntries> entries)
	{
		var body = new CouchDbQuery<TEntries>(entries);
		var response = await GetBasisRequest().AppendPathSegment("_bulk_get").PostJsonAsync(body).ConfigureAwait(false);

		if (response == null || response.ResponseMessage.StatusCode != HttpStatusCode.OK)
			return new List<TResult>();

		return (await response.GetJsonAsync<CouchDbBulkGetAnswer<JsonElement>>().ConfigureAwait(false)).Results
		                      .Select(ConvertResult<TEntries, TResult>)
		                      .Where(result => result != null)
		                      .Cast<TResult>()
		                      .ToList();
	}

	public async Task<T[]> FindDocumentsAsync<T>(string selectorJson)
	{
		var response = await GetBasisRequest().AppendPathSegment("_find").WithHeader("Accept", "application/json")
		                                      .WithHeader("Content-Type", "application/json")
		                                      .PostStringAsync(selectorJson).ConfigureAwait(false);
		if (response == null || response.ResponseMessage.StatusCode != HttpStatusCode.OK)
			return Array.Empty<T>();

		var answer = await response.GetJsonAsync<CouchDbFindAnswer<T>>().ConfigureAwait(false);
		return answer.Docs;
	}

	/// <summary>
	/// Serves cached IDs first and fetches the rest with one bulk request, keeping the given order.
	/// For example, with [a, b, c] where a and c are cached, only b is requested, and the result is
	/// [a, b, c], or [a, c] if b is missing. Cached not-found markers count as misses.
	/// </summary>
	public async Task<List<T>> GetDocumentsAsync<T>(IEnumerable<string> documentIds, bool addToCache = true)
		where T : IRepositoryEntry
	{
		// Materialized once because the IDs are counted, filtered and searched several times.
		var allIds = documentIds.ToList();

		// Get from cache first, return if all have been found on cache
		var documentsFromCache = allIds
		                         .Select(TryGetFromCache<T>)
		                         .Where(x => x is not null)
		                         .Cast<T>()
		                         .ToList();

		// A duplicated ID counts each time it is found, so [a, a] with a cached returns two
		// copies.
		if (documentsFromCache.Count == allIds.Count)
			return documentsFromCache;

		// Get the remaining items from DB
		var documentIdsRemaining = documentsFromCache.Count > 0
			                           ? allIds.Except(documentsFromCache.Select(x => x.Id))
			                           : allIds;
		// Except drops duplicate IDs, but when nothing came from the cache, allIds passes on
		// unchanged, duplicates included.
		var remainingEntries = documentIdsRemaining.Select(x => new CouchDbGetEntry(x));
		var documentsFromDb = await BulkGetAsync<CouchDbGetEntry, T>(remainingEntries, addToCache).ConfigureAwait(false);

		// Don't have a list from the cache, return what was found in the DB
		if (documentsFromCache.Count == 0)
			return documentsFromDb;

		// Didn't get anything new, return cached items
		if (documentsFromCache.Count > 0 && documentsFromDb.Count == 0)
			return documentsFromCache;

		// Merge the cache entries with the ones from DB
		return documentsFromDb
		       .Concat(documentsFromCache)
		       .OrderBy(doc => allIds.IndexOf(doc.Id))
		       .ToList();
	}

	/// <summary>
	/// Lists every document with _all_docs, keeps the IDs the filter accepts and bulk-fetches them
	/// at their listed revisions. The cache is only written to here, never read.
	/// </summary>
	public async Task<List<T>> GetDocumentsAsync<T>(Func<string, bool> filterId, bool addToCache = true)
		where T : IRepositoryEntry
	{
		var entriesFromDb = await GetAllDocEntriesAsync().ConfigureAwait(false);
		var documentIds = entriesFromDb.Where(entry => filterId(entry.Id));
		var remainingEntries = documentIds.Select(x => new CouchDbGetEntry(x.Id, x.Revision));

		return await BulkGetAsync<CouchDbGetEntry, T>(remainingEntries, addToCache).ConfigureAwait(false);
	}

	public Task<List<T>> GetDataAsync<T>(IEnumerable<string> documentIds)
	{
		var entries = documentIds.Select(x => new CouchDbGetEntry(x));

		return BulkGetDataAsync<CouchDbGetEntry, T>(entries);
	}

	public async Task<List<T>> GetDataAsync<T>(Func<string, bool> filterId)
	{
		var entriesFromDb = await GetAllDocEntriesAsync().ConfigureAwait(false);
		var documentIds = entriesFromDb.Where(entry => filterId(entry.Id));
		var entries = documentIds.Select(x => new CouchDbGetEntry(x.Id, x.Revision));

		return await BulkGetDataAsync<CouchDbGetEntry, T>(entries).ConfigureAwait(false);
	}

	/// <summary>
	/// Each ID is JSON-serialized, so quotes and backslashes are escaped. For IDs a and b the body
	/// is { "keys": [ "a", "b" ] }. Rows with an error, such as an unknown key, are left out.
	/// </summary>
	public async Task<CouchDbEntry[]> GetAllDocEntriesAsync(IEnumerable<string> ids)
	{
		var keys = string.Join(", ", ids.Select(id => JsonSerializer.Serialize(id)));
		var body = $"{{ \"keys\": [ {keys} ] }}";

		var response = await GetBasisRequest().AppendPathSegment("_all_docs")
		                                      .WithHeader("Accept", "application/json")
		                                      .WithHeader("Content-Type", "application/json")
		                                      .PostStringAsync(body).ConfigureAwait(false);

		if (response == null || response.ResponseMessage.StatusCode != HttpStatusCode.OK)
			return Array.Empty<CouchDbEntry>();

		var answer = await response.GetJsonAsync<CouchDbAllDocsAnswer>().ConfigureAwait(false);

		var entries = answer.Rows
		                    .Where(row => string.IsNullOrWhiteSpace(row.Error))
		                    .Select(row => new CouchDbEntry(row.Id, row.Value.Revision, null))
		                    .ToArray();

		return entries;
	}

	public async Task<CouchDbEntry[]> GetAllDocEntriesAsync()
	{
		var response = await GetBasisRequest().AppendPathSegment("_all_docs")
		                                      .WithHeader("Accept", "application/json")
		                                      .WithHeader("Content-Type", "application/json")
		                                      .GetAsync().ConfigureAwait(false);

		if (response == null || response.ResponseMessage.StatusCode != HttpStatusCode.OK)
			return Array.Empty<CouchDbEntry>();

		var answer = await response.GetJsonAsync<CouchDbAllDocsAnswer>().ConfigureAwait(false);

		var entries = answer.Rows
		                    .Where(row => string.IsNullOrWhiteSpace(row.Error))
		                    .Select(row => new CouchDbEntry(row.Id, row.Value.Revision, null))
		                    .ToArray();

		return entries;
	}

	// Cache entries
	private void SetDocumentInCache<T>(string documentId, T value)
	{
		// The runtime type keeps a derived type's properties. The snapshot also means later
		// changes to value do not reach the cache.
		var jsonElement = JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(T), JsonOptions);
		_cache.Set(documentId, jsonElement, DefaultCacheEntryOptions);
	}

	private void SetDocumentsInCache<T>(IEnumerable<T> documents) where T : IRepositoryEntry
	{
		foreach (var doc in documents)
			SetDocumentInCache(doc.Id, doc);
	}

	/// <summary>
	/// Drops both the document and its attachment dictionary, since both are keyed by this ID.
	/// </summary>
	private void RemoveDocumentFromCache(string documentId)
	{
		_cache.Remove(documentId);
		_cache.Remove(GetAttachmentsCacheKey(documentId));
	}

	/// <summary>
	/// Attachment dictionaries are cached under their own key, apart from the document cached under
	/// the same ID.
	/// </summary>
	private static object GetAttachmentsCacheKey(string attachmentsId) => ("attachments", attachmentsId);

	private T? TryGetFromCache<T>(string documentId)
	{
		// An Undefined element is the cached "no document" marker, not a document.
		if (_cache.TryGetValue(documentId, out JsonElement result) && result.ValueKind != JsonValueKind.Undefined)
			return JsonSerializer.Deserialize<T>(result, JsonOptions);

		return default;
	}

	/// <summary>
	/// Each entry counts as 1 toward any size limit, whatever its real size, and expires after 30
	/// minutes without access.
	/// </summary>
	private static readonly MemoryCacheEntryOptions DefaultCacheEntryOptions = new()
	                                                                           {
		                                                                           Size = 1,
		                                                                           SlidingExpiration = TimeSpan.FromMinutes(30)
	                                                                           };

	/// <summary>
	/// Evicts every entry when the cache is a MemoryCache, and does nothing for other IMemoryCache
	/// types.
	/// </summary>
	private void ClearCache()
	{
		(_cache as MemoryCache)?.Compact(1.0);
	}

	/// <summary>
	/// The returned instance stays in the cache, so later in-place changes are seen by every caller
	/// until it expires or is removed.
	/// </summary>
	private Dictionary<string, JsonElement> GetAttachmentsFromCache(string attachmentsId)
	{
		// The attachment dictionary is changed in place, and only under _attachmentCacheLock.
		var cachedAttachments = _cache.GetOrCreate(
			GetAttachmentsCacheKey(attachmentsId),
			cacheEntry =>
			{
				cacheEntry.SlidingExpiration = DefaultCacheEntryOptions.SlidingExpiration;
				cacheEntry.Size = DefaultCacheEntryOptions.Size;
				return new Dictionary<string, JsonElement>();
			});

		return cachedAttachments!;
	}

	private Dictionary<string, JsonElement>? TryGetAttachmentsFromCache(string attachmentsId)
	{
		return _cache.TryGetValue(GetAttachmentsCacheKey(attachmentsId), out Dictionary<string, JsonElement>? result) ? result : null;
	}

	/// <summary>
	/// Removing the name, instead of storing an Undefined marker, makes the next read fetch the
	/// attachment again. The call does nothing when no dictionary is cached. The synchronous Wait
	/// blocks the thread while another caller holds the semaphore during a fetch.
	/// </summary>
	private void RemoveAttachmentFromCache(string attachmentsId, string attachmentName)
	{
		var cachedAttachments = TryGetAttachmentsFromCache(attachmentsId);
		if (cachedAttachments != null)
		{
			// Ensure thread already is refreshing it from the DB
			_attachmentCacheLock.Wait();

			try
			{
				cachedAttachments.Remove(attachmentName);
			}
			finally
			{
				_attachmentCacheLock.Release();
			}
		}
	}

	/// <summary>
	/// Serializes before taking the lock, so the lock covers only the dictionary write. The
	/// dictionary is created when missing.
	/// </summary>
	private void SetAttachmentInCache<T>(string attachmentsId, string attachmentName, T value)
	{
		var jsonElement = JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(T), JsonOptions);

		var cachedAttachments = GetAttachmentsFromCache(attachmentsId);

		// Ensure thread already is refreshing it from the DB
		_attachmentCacheLock.Wait();

		try
		{
			cachedAttachments[attachmentName] = jsonElement;
		}
		finally
		{
			_attachmentCacheLock.Release();
		}
	}

	/// <summary>
	/// Uses the first doc whose ok element is present and not null. If there is none, or ok has
	/// "_deleted": true, it logs a warning and returns default. The warning names the ID when one
	/// is known.
	/// </summary>
	private TResult? ConvertResult<TEntries, TResult>(
		CouchDbBulkGetAnswer<JsonElement>.Result<JsonElement> result)
	{
		var okDoc = result.Docs.FirstOrDefault(doc =>
			                                       doc.Ok.ValueKind != JsonValueKind.Undefined &&
			                                       doc.Ok.ValueKind != JsonValueKind.Null);
		if (okDoc == null ||
		    okDoc.Ok.TryGetProperty("_deleted", out var deleted) &&
		    deleted.GetBoolean())
		{
			if (okDoc != null && okDoc.Ok.TryGetProperty("_id", out var deletedId))
				_logger.LogWarning("BulkGet: Document was deleted. ID='{Id}'.", deletedId.GetString());
			else
				_logger.LogWarning("BulkGet: Unable to get document.");

			return default;
		}

		return JsonSerializer.Deserialize<TResult>(okDoc.Ok, JsonOptions);
	}
}
