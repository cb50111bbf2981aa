/*
 * Reads tap details and builds display strings for a single winding.
 */
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.Dtos;
using Peldetix.Service.Models;

namespace Peldetix.TestObject;

public static class TransformerWindingExtensions
{
    public static TapInfo GetTapInfo(this TransformerWinding winding, int tapIndex)
    {
        // An out-of-range index returns the shared TapInfo.Unknown instead of throwing.
        if (tapIndex < 0 || tapIndex >= winding.Taps.Length) return TapInfo.Unknown;

        var tap = winding.Taps[tapIndex];
        return new TapInfo(tapIndex, tap.Label, tap.RatedVoltage);
    }

    public static bool HasTapChanger(this TransformerWinding winding)
    {
        // A winding with a single tap has no tap changer, even when a TapChanger object is set.
        return winding.TapChanger != null && winding.Taps.Length > 1;
    }

    public static string GetWindingAndPhaseDisplacement(this TransformerWinding winding, bool isPrimary)
    {
        var windingString = winding.GetWindingAndVectorGroup(isPrimary);
        if (!winding.HasPhaseShifting) return windingString;

        return windingString + winding.PhaseShiftAngle.PhaseShiftAngleString();
    }

    private static string PhaseShiftAngleString(this double value)
    {
        if (double.IsNaN(value)) return string.Empty;

        // The two-section format puts positive values and zero in the first section and negative
        // values in the second, so 30 gives "(30°)" and -30 gives "(-30°)"; NaN gives an empty
        // suffix.
        return value.ToString("(0.###°);(-0.###°)", FormatHelpers.FormatProvider);
    }

    public static string GetWindingAndVectorGroup(this TransformerWinding winding, bool isPrimary)
    {
        var windingName = TransformerWinding.GetWindingName(winding.WindingType);
        // The primary side shows only the winding name. Other sides show it lower-cased and
        // followed by the displacement, so a name "D" with displacement 11 gives "d11".
        return isPrimary ? windingName : $"{windingName.ToLowerInvariant()}{winding.PhaseDisplacement}";
    }

    public static double[] GetNameplateRatedVoltages(this TransformerWinding winding)
    {
        // Taps without a rated voltage become NaN, so the array always has one entry per tap.
        return winding.Taps.Select(x => x.RatedVoltage ?? double.NaN).ToArray();
    }
}
