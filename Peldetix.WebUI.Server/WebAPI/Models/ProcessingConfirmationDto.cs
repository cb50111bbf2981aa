/*
 * Carries the id that a client sends back to answer a confirmation dialog.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class ProcessingConfirmationDto
    {
        public string ConfirmationId { get; set; } = string.Empty;
    }
}
