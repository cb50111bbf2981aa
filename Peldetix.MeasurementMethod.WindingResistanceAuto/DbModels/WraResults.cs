/*
 * Groups the readings for one tap changer side and one pair of winding parts, together with the
 * tap count, phase configurations and a name.
 */
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels
{
    public class WraResults
    {
        public TapChangerSide TapChanger { get; set; }
        public int TapCount { get; set; }
        public AutoWindingPart WindingPart1 { get; set; }
        public AutoWindingPart WindingPart2 { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<AutoPhaseConfiguration> PhaseConfigurations { get; set; } = [];

        /// <summary>
        /// Each string key maps to one reading, so no two readings in the same dictionary can share
        /// a key.
        /// </summary>
        public Dictionary<string, WraResult> Results { get; set; } = [];

    }
}
