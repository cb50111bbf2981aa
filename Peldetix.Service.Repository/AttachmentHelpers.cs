/*
 * The bodies of JSON attachments. Values are written as JSON, or as gzip-compressed JSON for the
 * large measurement data; reading recognises the gzip header, so either kind reads back the same.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;

namespace Peldetix.Service.Repository;

public static class AttachmentHelpers
{
	private const string JsonContentType = "application/json";
	private const string CompressedJsonContentType = "application/gzip";

	private static readonly JsonSerializerOptions JsonOptions = new(ModelSerialization.DefaultJsonSerializerOptions)
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public static HttpContent GetHttpContentFromJson<T>(T value)
	{
		var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(T), JsonOptions));
		content.Headers.ContentType = new MediaTypeHeaderValue(JsonContentType);
		return content;
	}

	public static HttpContent GetHttpContentFromCompressedJson<T>(T value)
	{
		using var stream = new MemoryStream();
		using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
		{
			JsonSerializer.Serialize(gzip, value, value?.GetType() ?? typeof(T), JsonOptions);
		}

		var content = new ByteArrayContent(stream.ToArray());
		content.Headers.ContentType = new MediaTypeHeaderValue(CompressedJsonContentType);
		return content;
	}

	public static async Task<T?> ReadJsonFromHttpContentAsync<T>(this HttpContent content)
	{
		var bytes = await content.ReadAsByteArrayAsync().ConfigureAwait(false);

		// Gzip data starts with the bytes 1F 8B.
		if (bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B)
		{
			await using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
			return await JsonSerializer.DeserializeAsync<T>(gzip, JsonOptions).ConfigureAwait(false);
		}

		return JsonSerializer.Deserialize<T>(bytes, JsonOptions);
	}
}
