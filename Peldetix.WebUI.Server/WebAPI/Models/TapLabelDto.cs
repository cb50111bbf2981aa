/*
 * One tap position: its index, its label text and its voltage.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class TapLabelDto
    {
        public int Index { get; set; }
        public string Label { get; set; } = string.Empty;
        public double Voltage { get; set; }
    }
}
