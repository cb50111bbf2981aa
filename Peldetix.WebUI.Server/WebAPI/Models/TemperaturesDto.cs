/*
 * Holds up to five temperature readings; a null entry has no value.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class TemperaturesDto
    {
        public double? T1 { get; set; }
        public double? T2 { get; set; }
        public double? T3 { get; set; }
        public double? T4 { get; set; }
        public double? T5 { get; set; }
    }
}
