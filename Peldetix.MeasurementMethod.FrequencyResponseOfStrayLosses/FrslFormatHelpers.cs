/*
 * Formats FRSL values as text: two shared instrument formatters, one for resistance and one for
 * inductance, and culture-independent test frequency strings that can be joined with a separator
 * the caller chooses.
 */
using System.Globalization;
using Peldetix.Device.Driver.DrabeDex.Format;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;

internal static class FrslFormatHelpers
{
   public static readonly FormatTR.TR_RLC FormatResistance = new(FormatTR.TR_RLC.Reso.R);

   public static readonly FormatTR.TR_RLC FormatInductance = new(FormatTR.TR_RLC.Reso.L);

   /// <summary>
   /// Up to one decimal, no trailing zeros: 15 gives "15" and 12.5 gives "12.5".
   /// </summary>
   public static string FormatTestFrequency(double frequency)
   {
      return frequency.ToString("0.#", CultureInfo.InvariantCulture);
   }

   public static string FormatTestFrequencies(IEnumerable<double> frequencies, string separator)
   {
      // For example, 15 and 12.5 joined with " / " give "15 / 12.5", and an empty sequence gives
      // an empty string.
      return string.Join(separator, frequencies.Select(FormatTestFrequency));
   }
}
