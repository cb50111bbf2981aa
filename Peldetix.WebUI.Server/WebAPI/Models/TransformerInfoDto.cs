namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class TransformerInfoDto
    {
        /// <summary>
        /// Winding combination with vector group, e.g. "YN:d-5".
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public int Limbs { get; set; }
        /// <summary>
        /// Measured phases, e.g. "ABC".
        /// </summary>
        public string Phases { get; set; } = string.Empty;
        /// <summary>
        /// Vector groups the winding combination can have.
        /// </summary>
        public int[] VectorGroups { get; set; } = [];
        public bool IsVectorGroupValid { get; set; }
        /// <summary>
        /// Factor from the turns ratio to the voltage ratio.
        /// </summary>
        public double TurnsRatioToVoltageRatio { get; set; }
    }
}
