/*
 * Winding connection types, written to JSON by name rather than number; Unknown, the first member,
 * is the default.
 */
using System.Text.Json.Serialization;

namespace Peldetix.TestObject.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WindingType
{
    Unknown,
    Single,
    Delta,
    Star,
    StarNull,
    ZigZag,
    ZigZagNull,
    StarAuto,
    SingleAuto,
    ThreePhasesNull
}
