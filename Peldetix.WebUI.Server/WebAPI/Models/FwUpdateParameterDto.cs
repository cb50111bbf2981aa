/*
 * Carries the path of a firmware update file, which may be null.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class FwUpdateParameterDto
    {
        public string? UpdateFilePath { get; set; }
    }
}
