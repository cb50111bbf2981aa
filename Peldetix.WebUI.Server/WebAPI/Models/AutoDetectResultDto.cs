namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class AutoDetectResultDto
    {
        public int? Vector { get; set; }
        public double? PhaseShift { get; set; }
        public double? Voltage { get; set; }
        /// <summary>
        /// Winding types found by the configuration detection, e.g. "YN" and "d".
        /// </summary>
        public string? PrimaryType { get; set; }
        public string? SecondaryType { get; set; }
    }
}
