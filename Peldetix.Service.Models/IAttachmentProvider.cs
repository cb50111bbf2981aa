/*
 * Reads and writes the attachments of one attachments document. Every write needs the document's
 * current revision and returns the one to use next.
 */
namespace Peldetix.Service.Models;

public interface IAttachmentProvider
{
    Task<string> GetAttachmentsRevisionAsync(string attachmentsId);

    Task<AttachmentsDocument?> GetAttachmentsWithDataAsync(string attachmentsId);

    Task<string> SaveAttachmentsAsync(AttachmentsDocument attachments);

    Task<T?> GetAttachmentAsync<T>(string attachmentsId, string attachmentName);

    /// <summary>
    /// A null value deletes the attachment.
    /// </summary>
    Task<string> SaveAttachmentAsync<T>(string attachmentsId, string attachmentName, string attachmentsRevision, T? value);

    Task<string> DeleteAttachmentAsync(string attachmentsId, string attachmentName, string attachmentsRevision);

    Task<string> ClearAllAttachmentAsync(string attachmentsId, string attachmentsRevision);
}
