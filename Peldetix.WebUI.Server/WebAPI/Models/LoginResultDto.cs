/*
 * Returns the token of a successful login and the time it expires.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class LoginResultDto
    {
        public string Token { get; set; } = string.Empty;
        public DateTimeOffset ExpiresAt { get; set; }
    }
}
