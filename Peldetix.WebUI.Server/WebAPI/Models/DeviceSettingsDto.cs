/*
 * Holds the settings the client can change; currently only the hostname.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class DeviceSettingsDto
    {
        public string? Hostname { get; set; }
    }
}
