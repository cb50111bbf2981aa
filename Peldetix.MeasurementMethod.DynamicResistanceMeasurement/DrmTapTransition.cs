/*
 * Stores a starting tap index and a destination tap index, both settable after construction, and
 * the debugger shows them as "from -> to".
 */
using System.Diagnostics;


namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement;


[DebuggerDisplay("{FromTapIndex} -> {ToTapIndex}")]
internal class DrmTapTransition
{
    public DrmTapTransition(int fromTapIndex, int toTapIndex)
    {
        FromTapIndex = fromTapIndex;
        ToTapIndex = toTapIndex;
    }

    public int FromTapIndex { get; set; }
    public int ToTapIndex { get; set; }
}
