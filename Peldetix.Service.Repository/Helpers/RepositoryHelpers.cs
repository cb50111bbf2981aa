/*
 * Ids of the stored documents. A test object is "testobject_<ms>", its inspections
 * "<test object id>.inspection_<ms>" and templates "template_<ms>", where <ms> is the creation time
 * in Unix milliseconds; the results and attachments ids of an inspection extend its id.
 */
using System.Text.RegularExpressions;

namespace Peldetix.Service.Repository.Helpers;

public static class RepositoryHelpers
{
	private const string TestObjectPrefix = "testobject_";
	private const string InspectionPrefix = "inspection_";
	private const string TemplatePrefix = "template_";

	private static readonly Regex TestObjectIdRegex = new($"^{TestObjectPrefix}\\d+$", RegexOptions.Compiled);

	public static bool IsTestObjectIdValid(string? id)
	{
		return !string.IsNullOrEmpty(id) && TestObjectIdRegex.IsMatch(id);
	}

	public static string CreateTestObjectDocumentId(DateTimeOffset timestamp)
	{
		return TestObjectPrefix + timestamp.ToUnixTimeMilliseconds();
	}

	public static string CreateInspectionDocumentId(string testObjectId, DateTimeOffset timestamp)
	{
		if (string.IsNullOrWhiteSpace(testObjectId))
			throw new ArgumentException("Value cannot be null or whitespace.", nameof(testObjectId));

		return $"{testObjectId}.{InspectionPrefix}{timestamp.ToUnixTimeMilliseconds()}";
	}

	public static string CreateTemplateDocumentId(DateTimeOffset timestamp)
	{
		return TemplatePrefix + timestamp.ToUnixTimeMilliseconds();
	}
}
