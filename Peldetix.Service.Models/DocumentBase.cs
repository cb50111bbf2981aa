/*
 * Base of every stored model document. Id and Revision are the repository's own fields (_id and
 * _rev); the others tell when the document was made and changed and which model version wrote it.
 */
using System.Text.Json.Serialization;

namespace Peldetix.Service.Models;

public abstract class DocumentBase : IRepositoryEntry
{
    protected DocumentBase()
    {
    }

    protected DocumentBase(DocumentBase other)
    {
        CopyDocumentBaseFields(other, this);
    }

    [JsonPropertyName("_id")]
    [JsonPropertyOrder(-100)]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("_rev")]
    [JsonPropertyOrder(-99)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Revision { get; set; }

    public Guid? Guid { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("modified_at")]
    public DateTimeOffset? ModifiedAt { get; set; }

    public int Version { get; set; }

    /// <summary>
    /// The version that the running code writes for this kind of document.
    /// </summary>
    public abstract int GetActualDocumentVersion();

    /// <summary>
    /// Makes this a new document: no revision yet, created and modified at the given time, written
    /// by the current model version. Results documents keep the GUID that their id was made from.
    /// </summary>
    public void InitializeDocumentBaseFields(string id, DateTimeOffset timestamp, Guid? measurementResultsGuid = null)
    {
        Id = id;
        Revision = null;
        Guid = measurementResultsGuid ?? System.Guid.NewGuid();
        CreatedAt = timestamp;
        ModifiedAt = timestamp;
        Version = GetActualDocumentVersion();
    }

    /// <summary>
    /// Clears what ties a copy to the stored original, so it can be stored as a new document.
    /// </summary>
    public void ResetDocumentBaseFields()
    {
        Id = string.Empty;
        Revision = null;
        Guid = null;
        CreatedAt = null;
        ModifiedAt = null;
        Version = GetActualDocumentVersion();
    }

    protected static void CopyDocumentBaseFields(DocumentBase from, DocumentBase to)
    {
        to.Id = from.Id;
        to.Revision = from.Revision;
        to.Guid = from.Guid;
        to.CreatedAt = from.CreatedAt;
        to.ModifiedAt = from.ModifiedAt;
        to.Version = from.Version;
    }
}
