/*
 * Carries one service code string, empty by default.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class ServiceCodeDto
    {
        public string ServiceCode { get; set; } = string.Empty;
    }
}
