/*
 * Carries the user name and password of a login request; both default to empty.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class LoginDto
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
