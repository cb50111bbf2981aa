/*
 * Wraps an IRepositoryService so the attachments of a document id can be read, written and
 * removed, with each method forwarding to one repository call and returning its task. Writers take
 * the current revision string and return the string the repository call yields.
 * SaveAttachmentAsync turns a null value into a delete, and ClearAllAttachmentAsync saves an empty
 * document under the given id and revision.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Service.Models;

namespace Peldetix.Service.Repository;

public class AttachmentProvider : IAttachmentProvider
{
    private readonly ILogger<AttachmentProvider> _logger;
    private readonly IRepositoryService _repositoryService;

    public AttachmentProvider(ILogger<AttachmentProvider> logger, IRepositoryService repositoryService)
    {
        _logger = logger;
        _repositoryService = repositoryService;
    }

    public Task<string> GetAttachmentsRevisionAsync(string attachmentsId)
    {
        return _repositoryService.GetRevisionAsync(attachmentsId);
    }

    public Task<AttachmentsDocument?> GetAttachmentsWithDataAsync(string attachmentsId)
    {
        return _repositoryService.GetDocumentWithAttachmentsAsync<AttachmentsDocument>(attachmentsId);
    }

    public Task<string> SaveAttachmentsAsync(AttachmentsDocument attachments)
    {
        return _repositoryService.PutDocumentAsync(attachments, false);
    }

    public Task<T?> GetAttachmentAsync<T>(string attachmentsId, string attachmentName)
    {
        return _repositoryService.GetJsonAttachmentsAsync<T>(attachmentsId, attachmentName);
    }

    /// <summary>
    /// A null value goes to DeleteAttachmentAsync rather than being stored; any other value is
    /// written as compressed JSON under attachmentName.
    /// </summary>
    public async Task<string> SaveAttachmentAsync<T>(string attachmentsId, string attachmentName,
        string attachmentsRevision, T? value)
    {
        if (value == null)
            return await DeleteAttachmentAsync(attachmentsId, attachmentName, attachmentsRevision)
                .ConfigureAwait(false);

        return await _repositoryService
            .PutAttachmentAsCompressedJsonAsync(value, attachmentsId, attachmentName, attachmentsRevision)
            .ConfigureAwait(false);
    }

    public Task<string> DeleteAttachmentAsync(string attachmentsId, string attachmentName, string attachmentsRevision)
    {
        // The repository call takes the revision before the name, the reverse of this method's
        // parameter order.
        return _repositoryService.DeleteAttachmentAsync(attachmentsId, attachmentsRevision, attachmentName);
    }

    public async Task<string> ClearAllAttachmentAsync(string attachmentsId, string attachmentsRevision)
    {
        // Only Id and Revision are set, so nothing else the stored document held is sent back with
        // this save.
        var attachmentsDocument = new AttachmentsDocument
        {
            Id = attachmentsId,
            Revision = attachmentsRevision
        };

        return await SaveAttachmentsAsync(attachmentsDocument)
            .ConfigureAwait(false);
    }
}
