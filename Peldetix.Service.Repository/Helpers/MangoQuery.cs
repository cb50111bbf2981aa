/*
 * Builds the JSON body of a CouchDB _find request: a selector of field conditions (all must hold,
 * or any of an $or group), the fields to return, and paging. CouchDB returns 25 documents when no
 * limit is given, so every query carries one.
 *
 * "$regex-dummy" stands for a search that ignores case: it is sent as "$regex" with each letter
 * written as a class of both cases ("ab" as "[aA][bB]"), which the regex engines of CouchDB and of
 * other Mango servers all read, where inline flags such as (?i) are not understood everywhere.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldetix.Service.Repository.Helpers;

public class MangoQuery
{
	/// <summary> Sent when no page is asked for: all matching documents. </summary>
	public const int NoLimit = int.MaxValue;

	private readonly MangoQuerySelector _selector = new();
	private string[]? _fields;
	private int? _skip;
	private int? _limit;

	public MangoQuery AddSelector(Func<MangoQuerySelector, MangoQuerySelector> addSelector)
	{
		addSelector(_selector);
		return this;
	}

	public MangoQuery SetFields(string[] fields)
	{
		_fields = fields;
		return this;
	}

	/// <summary>
	/// Page index counts from 0. Without both values all documents are returned.
	/// </summary>
	public MangoQuery SetPagination(int? pageIndex, int? pageSize)
	{
		if (pageIndex.HasValue && pageSize is > 0)
		{
			_skip = Math.Max(0, pageIndex.Value) * pageSize.Value;
			_limit = pageSize.Value;
		}
		else
		{
			_skip = null;
			_limit = null;
		}

		return this;
	}

	public override string ToString()
	{
		var query = new JsonObject
		{
			["selector"] = _selector.ToJson()
		};

		if (_fields != null)
			query["fields"] = new JsonArray(_fields.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

		if (_skip is > 0)
			query["skip"] = _skip.Value;

		query["limit"] = _limit ?? NoLimit;

		return query.ToJsonString();
	}

	/// <summary>
	/// Escapes the characters that have a meaning in a regular expression, so the text matches
	/// itself: "a.b" becomes "a\.b".
	/// </summary>
	public static string EscapeRegex(string text)
	{
		const string specialCharacters = @"\^$.|?*+()[]{}/";
		var builder = new StringBuilder(text.Length);
		foreach (var character in text)
		{
			if (specialCharacters.Contains(character))
				builder.Append('\\');
			builder.Append(character);
		}

		return builder.ToString();
	}

	internal static string ToCaseInsensitiveRegex(string pattern)
	{
		var builder = new StringBuilder(pattern.Length * 4);
		var escaped = false;
		var inClass = false;
		foreach (var character in pattern)
		{
			if (!escaped && !inClass && char.IsLetter(character) && char.ToUpperInvariant(character) != char.ToLowerInvariant(character))
			{
				builder.Append('[').Append(char.ToLowerInvariant(character)).Append(char.ToUpperInvariant(character)).Append(']');
			}
			else
			{
				builder.Append(character);
				if (!escaped && character == '[')
					inClass = true;
				else if (!escaped && character == ']')
					inClass = false;
			}

			escaped = !escaped && character == '\\';
		}

		return builder.ToString();
	}
}

public class MangoQuerySelector
{
	private const string CaseInsensitiveRegexOperator = "$regex-dummy";

	private readonly List<MangoQueryOperatorValuePair> _instructions = new();
	private readonly List<MangoQuerySelector> _orGroups = new();

	public MangoQuerySelector AddInstruction(MangoQueryOperatorValuePair instruction)
	{
		_instructions.Add(instruction);
		return this;
	}

	/// <summary>
	/// A group of instructions of which any one must hold.
	/// </summary>
	public MangoQuerySelector AddOr(Func<MangoQuerySelector, MangoQuerySelector> addOr)
	{
		var orGroup = new MangoQuerySelector();
		addOr(orGroup);
		_orGroups.Add(orGroup);
		return this;
	}

	internal JsonObject ToJson()
	{
		var conditions = _instructions.Select(ToCondition).ToList();
		conditions.AddRange(_orGroups.Select(group => new JsonObject
		{
			["$or"] = new JsonArray(group._instructions.Select(x => (JsonNode?)ToCondition(x)).ToArray())
		}));

		// One condition stands alone; several must all hold.
		return conditions.Count switch
		{
			0 => new JsonObject(),
			1 => conditions[0],
			_ => new JsonObject { ["$and"] = new JsonArray(conditions.Select(x => (JsonNode?)x).ToArray()) }
		};
	}

	private static JsonObject ToCondition(MangoQueryOperatorValuePair instruction)
	{
		var (operation, value) = instruction.Operator == CaseInsensitiveRegexOperator
			? ("$regex", MangoQuery.ToCaseInsensitiveRegex(instruction.Value?.ToString() ?? string.Empty))
			: (instruction.Operator, instruction.Value);

		return new JsonObject
		{
			[instruction.Field] = new JsonObject
			{
				[operation] = JsonSerializer.SerializeToNode(value)
			}
		};
	}
}

/// <summary>
/// One condition of a selector: the field, the value and the Mango operator, e.g. ("_id",
/// "^template_", "$regex").
/// </summary>
public class MangoQueryOperatorValuePair
{
	public MangoQueryOperatorValuePair(string field, object? value, string @operator)
	{
		Field = field;
		Value = value;
		Operator = @operator;
	}

	public string Field { get; }
	public object? Value { get; }
	public string Operator { get; }
}
