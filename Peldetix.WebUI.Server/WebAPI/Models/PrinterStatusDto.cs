/*
 * Gives a printer's state as Ready or Error; a new instance reads Ready, the zero value.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class PrinterStatusDto
    {
        public enum StateEnum
        {
            Ready,
            Error
        }

        public StateEnum State { get; set; }
    }
}
