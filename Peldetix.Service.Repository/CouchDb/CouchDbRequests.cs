/*
 * Request bodies: the document list of _bulk_docs and _bulk_get, and one document asked for by
 * _bulk_get (the newest revision when none is given).
 */
using System.Text.Json.Serialization;

namespace Peldetix.Service.Repository.CouchDb;

public class CouchDbQuery<T>
{
	public CouchDbQuery(IEnumerable<T> docs)
	{
		Docs = docs.ToArray();
	}

	[JsonPropertyName("docs")]
	public T[] Docs { get; }
}

public class CouchDbGetEntry
{
	public CouchDbGetEntry(string id, string? revision = null)
	{
		Id = id;
		Revision = revision;
	}

	[JsonPropertyName("id")]
	public string Id { get; }

	[JsonPropertyName("rev")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Revision { get; }
}
