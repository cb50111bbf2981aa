/*
 * Known winding types and phase connection, the input for vector-group detection.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class DetectTransformerInfoDto
    {
        public string PrimaryType { get; set; } = string.Empty;
        public string SecondaryType { get; set; } = string.Empty;
        public bool UseAlternativePhaseConnection { get; set; }
    }
}
