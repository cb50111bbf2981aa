/*
 * The kinds of test object; the JSON converter picks the concrete model from it.
 */
using System.Text.Json.Serialization;

namespace Peldetix.TestObject.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TestObjectKind
{
    PowerTransformer,
    AutoTransformer,
    PhaseShiftingTransformer
}
