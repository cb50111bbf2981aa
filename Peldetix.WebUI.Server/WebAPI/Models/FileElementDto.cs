/*
 * Describes one file or folder entry by id, name and parent, with a flag marking folders; the
 * strings default to empty.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class FileElementDto
    {
        public string Id { get; set; } = string.Empty;
        public bool IsFolder { get; set; }
        public string Parent { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
