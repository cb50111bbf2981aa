/*
 * Immutable record of a tap's index, label and rated voltage; Unknown uses index 0, label "?" and
 * no voltage.
 */
using System.Diagnostics;

namespace Peldetix.TestObject.Dtos;

[DebuggerDisplay("{Index}: {Label}")]
public record TapInfo(int Index, string Label, double? RatedVoltage)
{
    public static readonly TapInfo Unknown = new TapInfo(0, "?", null);
}
