/*
 * Records whether a winding has taps and a neutral. The parameterless constructor leaves both
 * false.
 */
using System.Diagnostics;

namespace Peldetix.MeasurementMethod.Dtos;

[DebuggerDisplay("HasTaps: {HasTaps}, HasNeutral: {HasNeutral}")]
public class WindingInfo
{
    public WindingInfo()
    {
    }

    public WindingInfo(bool hasTaps, bool hasNeutral)
    {
        HasTaps = hasTaps;
        HasNeutral = hasNeutral;
    }

    public bool HasTaps { get; set; }
    public bool HasNeutral { get; set; }
}
