/*
 * Carries a single date and time together with its UTC offset.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class DateTimeOffsetDto
    {
        public DateTimeOffset DateTime { get; set; }
    }
}
