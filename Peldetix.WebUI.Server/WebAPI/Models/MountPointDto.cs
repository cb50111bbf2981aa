/*
 * Carries one directory path as a mount point; it defaults to empty.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class MountPointDto
    {
        public string Directory { get; set; } = string.Empty;
    }
}
