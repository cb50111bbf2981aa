/*
 * Inputs for generating tap labels: the two schema indices, the tap and change-over counts, a tap
 * offset, and the RoundVoltage, MinVoltage and MaxVoltage values.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class TapLabelGeneratorParamsDto
    {
        /// <summary>
        /// Index into TapLabelGeneration.ListSchemata.
        /// </summary>
        public int TapSchema { get; set; }
        /// <summary>
        /// Index into TapLabelGeneration.ListNeutrals.
        /// </summary>
        public int ChangeOverSchema { get; set; }
        public int TapCount { get; set; }
        public int ChangeOverCount { get; set; }
        public int TapOffset { get; set; }
        public double RoundVoltage { get; set; }
        public double MinVoltage { get; set; }
        public double MaxVoltage { get; set; }
    }
}
