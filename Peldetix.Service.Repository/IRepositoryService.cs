/*
 * The document store as the program sees it: documents, their attachments, bulk reads and edits,
 * and Mango queries. RepositoryService implements it against CouchDB.
 */
using Peldetix.Service.Models;
using Peldetix.Service.Repository.CouchDb;

namespace Peldetix.Service.Repository;

public interface IRepositoryService
{
	Task<bool> CheckDatabaseAsync();

	Task<T> GetDocumentAsync<T>(string documentId) where T : IRepositoryEntry;

	Task<T> GetDocumentAsync<T>(string documentId, bool returnNullIfNotFound) where T : IRepositoryEntry;

	Task<T> GetDocumentWithAttachmentsAsync<T>(string attachmentsId);

	Task<T> GetDocumentWithAttachmentsAsync<T>(string attachmentsId, bool returnDefaultIfNotFound);

	Task<T> GetJsonAttachmentsAsync<T>(string attachmentsId, string attachmentName);

	Task<string?> PutContentAttachmentAsync(HttpContent content, string attachmentsId, string? revision, string attachmentName);

	Task<string?> PutAttachmentAsJsonAsync<T>(T value, string attachmentsId, string? revision, string attachmentName);

	/// <summary>
	/// Unlike PutAttachmentAsJsonAsync, the revision is the last parameter here, after the
	/// attachment name; both are strings, so arguments in the other method's order still compile.
	/// </summary>
	Task<string?> PutAttachmentAsCompressedJsonAsync<T>(T value, string attachmentsId, string attachmentName, string? attachmentRevision);

	Task<string?> DeleteAttachmentAsync(string attachmentsId, string? attachmentsRevision, string attachmentName);

	Task<string?> GetRevisionAsync(string documentId);

	/// <summary>
	/// Non-generic overload: its result is a string, not a typed IRepositoryEntry as from the
	/// generic overloads above.
	/// </summary>
	Task<string?> GetDocumentAsync(string documentId);

	Task<string?> PutDocumentAsync<T>(T value, bool addToCache = true) where T : IRepositoryEntry;

	Task<bool> DeleteDocumentAsync(string documentId);

	/// <summary>
	/// The answer has one CouchDbBulkDocsAnswer per row, each ok with a new revision or an error
	/// with a reason, so callers check every row; CouchDbEntry items with Deleted set delete
	/// documents.
	/// </summary>
	Task<CouchDbBulkDocsAnswer[]> BulkEditAsync<T>(IEnumerable<T> entries) where T : IRepositoryEntry;

	Task<List<TResult>> BulkGetAsync<TEntries, TResult>(IEnumerable<TEntries> entries, bool addToCache = true)
		where TResult : IRepositoryEntry;

	Task<List<TResult>> BulkGetDataAsync<TEntries, TResult>(IEnumerable<TEntries> entries);

	/// <summary>
	/// Takes the request body as a string, such as the output of MangoQuery.ToString, which always
	/// carries a limit.
	/// </summary>
	Task<T[]> FindDocumentsAsync<T>(string selectorJson);

	Task<List<T>> GetDocumentsAsync<T>(IEnumerable<string> documentIds, bool addToCache = true) where T : IRepositoryEntry;

	Task<List<T>> GetDocumentsAsync<T>(Func<string, bool> filterId, bool addToCache = true) where T : IRepositoryEntry;

	Task<List<T>> GetDataAsync<T>(IEnumerable<string> documentIds);

	Task<List<T>> GetDataAsync<T>(Func<string, bool> filterId);

	Task<CouchDbEntry[]> GetAllDocEntriesAsync(IEnumerable<string> ids);

	Task<CouchDbEntry[]> GetAllDocEntriesAsync();
}
