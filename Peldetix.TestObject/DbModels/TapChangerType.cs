/*
 * Type of a winding's tap changer. None also stands for a winding without tap changer; any tap
 * changer that is not on-load is changed de-energized.
 */
using System.Text.Json.Serialization;

namespace Peldetix.TestObject.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TapChangerType
{
    None,
    OnLoad
}
