/*
 * The answers of the CouchDB calls that RepositoryService reads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.Service.Repository.CouchDb;

/// <summary> Answer of a document or attachment PUT or DELETE. </summary>
public class CouchDbPutAnswer
{
	[JsonPropertyName("ok")]
	public bool Ok { get; set; }

	[JsonPropertyName("id")]
	public string? Id { get; set; }

	[JsonPropertyName("rev")]
	public string? Revision { get; set; }
}

/// <summary> One row of the answer of _bulk_docs: ok with the new revision, or an error. </summary>
public class CouchDbBulkDocsAnswer
{
	[JsonPropertyName("ok")]
	public bool? Ok { get; set; }

	[JsonPropertyName("id")]
	public string? Id { get; set; }

	[JsonPropertyName("rev")]
	public string? Revision { get; set; }

	[JsonPropertyName("error")]
	public string? Error { get; set; }

	[JsonPropertyName("reason")]
	public string? Reason { get; set; }
}

/// <summary> Answer of _bulk_get: per asked document, its revisions, each ok or an error. </summary>
public class CouchDbBulkGetAnswer<T>
{
	[JsonPropertyName("results")]
	public Result<T>[] Results { get; set; } = [];

	public class Result<TDoc>
	{
		[JsonPropertyName("id")]
		public string? Id { get; set; }

		[JsonPropertyName("docs")]
		public Doc<TDoc>[] Docs { get; set; } = [];
	}

	public class Doc<TDoc>
	{
		[JsonPropertyName("ok")]
		public TDoc Ok { get; set; } = default!;

		[JsonPropertyName("error")]
		public JsonElement Error { get; set; }
	}
}

/// <summary> Answer of _find. </summary>
public class CouchDbFindAnswer<T>
{
	[JsonPropertyName("docs")]
	public T[] Docs { get; set; } = [];
}

/// <summary> Answer of _all_docs: a row per document, or an error row for an unknown key. </summary>
public class CouchDbAllDocsAnswer
{
	[JsonPropertyName("rows")]
	public Row[] Rows { get; set; } = [];

	public class Row
	{
		[JsonPropertyName("id")]
		public string Id { get; set; } = string.Empty;

		[JsonPropertyName("error")]
		public string? Error { get; set; }

		[JsonPropertyName("value")]
		public RowValue Value { get; set; } = new();
	}

	public class RowValue
	{
		[JsonPropertyName("rev")]
		public string? Revision { get; set; }

		[JsonPropertyName("deleted")]
		public bool? Deleted { get; set; }
	}
}
