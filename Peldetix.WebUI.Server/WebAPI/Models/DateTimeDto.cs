namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class DateTimeDto
    {
        public string? Timezone { get; set; }
        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public long? SystemTime { get; set; }
    }
}
