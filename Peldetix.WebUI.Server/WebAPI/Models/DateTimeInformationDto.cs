/*
 * Carries a single point in time together with its UTC offset.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class DateTimeInformationDto
    {
        public DateTimeOffset DateTime { get; set; }
    }
}
