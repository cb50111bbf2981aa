/*
 * All results of one side and side connection, keyed by WrResult.CreateKey(tap, phase).
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.WindingResistance.DbModels
{
    public class WrResultsSide
    {
        public bool IsHSide { get; set; }
        public string SideConnection { get; set; } = ConnectionHelpers.NoSideConnection;
        /// <summary>
        /// Key into WrResultsModelV3.AllPhaseConfigurations.
        /// </summary>
        public string PhaseConfigurationKey { get; set; } = string.Empty;
        public Dictionary<string, WrResult> Results { get; set; } = new();

        [JsonIgnore]
        public string Key => WrResultKey.CreateKey(IsHSide, SideConnection);
    }
}
