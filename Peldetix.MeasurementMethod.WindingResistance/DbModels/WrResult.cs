/*
 * One measured winding resistance of a side, tap and phase.
 */
using System.Text.Json.Serialization;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistance.DbModels
{
    /// <summary>
    /// Stores no side, so a result is tied to a side only by the WrResultsSide whose Results holds
    /// it.
    /// </summary>
    public class WrResult
    {
        public DateTimeOffset? Timestamp { get; set; }
        public int WindingIndex { get; set; }
        public int TapIndex { get; set; }
        public string Phase { get; set; } = string.Empty;
        public double ITest { get; set; }
        public double ActualResistance { get; set; }
        /// <summary>
        /// Starts as the helper's empty temperatures array, not null.
        /// </summary>
        public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();
        /// <summary>
        /// Stays NaN until a temperature is calculated, so a missing value can't pass for 0
        /// degrees.
        /// </summary>
        public double CalculatedTemperature { get; set; } = double.NaN;

        /// <summary>
        /// Left out of JSON because it is recomputed from TapIndex and Phase; it matches this
        /// result's key in WrResultsSide.Results only while those two stay unchanged.
        /// </summary>
        [JsonIgnore]
        public string Key => CreateKey(TapIndex, Phase);

        /// <summary>
        /// Tap 3 and phase "A" give "3_A".
        /// </summary>
        public static string CreateKey(int tapIndex, string phase)
        {
            return $"{tapIndex}_{phase}";
        }
    }
}
