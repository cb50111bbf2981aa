/*
 * Holds one winding resistance reading for a tap and phase. The copy constructor gives a new
 * Temperatures array, so changing the copy's temperatures leaves the source unchanged. Key
 * combines tap index and phase and is computed, not stored.
 */
using System.Text.Json.Serialization;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels
{
    public class WraResult
    {
        public WraResult() { }

        public WraResult(WraResult other)
        {
            Timestamp = other.Timestamp;
            TapIndex = other.TapIndex;
            Phase = other.Phase;
            // ToArray makes a new array instead of sharing the reference; it throws if other or
            // its Temperatures is null.
            Temperatures = other.Temperatures.ToArray();
            CalculatedTemperature = other.CalculatedTemperature;
            ActualResistancePart1 = other.ActualResistancePart1;
            ActualResistancePart2 = other.ActualResistancePart2;
            ITest = other.ITest;
        }


        public DateTimeOffset? Timestamp { get; set; }
        public int? TapIndex { get; set; }
        public string Phase { get; set; } = string.Empty;
        public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();

        // Tatsächlicher Widerstand für jeden Winding Part, NULL = kein Wert gemessen
        public double? ActualResistancePart1 { get; set; }
        public double? ActualResistancePart2 { get; set; }

        public double? ITest { get; set; }

        public double? CalculatedTemperature { get; set; }
        /// <summary>
        /// Key is derived from TapIndex and Phase, so it is left out of JSON and recomputed on
        /// every read.
        /// </summary>
        [JsonIgnore]
        public string Key => CreateKey(TapIndex, Phase);
        /// <summary>
        /// For example, tapIndex 3 and phase "A" give "3_A". A null tapIndex gives just "A", and a
        /// null phase as well gives "". Tap 3 with a null phase gives "3_".
        /// </summary>
        public static string CreateKey(int? tapIndex, string phase)
        {
            if (tapIndex != null)
            {
                return $"{tapIndex}_{phase}";
            }
            return phase ?? "";
        }
    }
}
