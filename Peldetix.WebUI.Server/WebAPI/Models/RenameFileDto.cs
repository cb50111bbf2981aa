/*
 * Names a file by its parent and current name, and gives its new name.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class RenameFileDto
    {
        public string Parent { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string NewName { get; set; } = string.Empty;
    }
}
