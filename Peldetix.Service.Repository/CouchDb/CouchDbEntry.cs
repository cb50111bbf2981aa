/*
 * A document named by id and revision only: rows of _all_docs and of id-only Mango queries, and
 * the items of a _bulk_docs request (with Deleted set to delete them).
 */
using System.Text.Json.Serialization;
using Peldetix.Service.Models;

namespace Peldetix.Service.Repository.CouchDb;

public class CouchDbEntry : IRepositoryEntry
{
	[JsonConstructor]
	public CouchDbEntry(string id, string? revision, bool? deleted)
	{
		Id = id;
		Revision = revision;
		Deleted = deleted;
	}

	[JsonPropertyName("_id")]
	public string Id { get; set; }

	[JsonPropertyName("_rev")]
	public string? Revision { get; set; }

	[JsonPropertyName("_deleted")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? Deleted { get; set; }
}
