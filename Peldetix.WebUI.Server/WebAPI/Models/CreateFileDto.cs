namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class CreateFileDto
    {
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// File contents, base64 in JSON.
        /// </summary>
        public byte[]? Data { get; set; }
    }
}
