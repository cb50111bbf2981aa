/*
 * Terminal labelling schemes of a naming scheme.
 */
using System.Text.Json.Serialization;

namespace Peldetix.TestObject.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LabelingScheme
{
    IEC,
    ANSI,
    ABCN
}
