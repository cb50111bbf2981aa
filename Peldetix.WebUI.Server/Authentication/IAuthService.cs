using Microsoft.AspNetCore.Http;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Authentication
{
    public interface IAuthService
    {
        /// <summary>
        /// A token for the configured credentials, or null when they don't match or a remote
        /// caller logs in while remote access is off.
        /// </summary>
        LoginResultDto? Login(string username, string password, bool isLocal);

        /// <summary>
        /// A new token for the caller of the request.
        /// </summary>
        LoginResultDto RefreshToken(HttpContext httpContext);

        RemoteStatusDto GetRemoteStatus();

        Task ActivateRemoteAccessAsync();

        Task DeactivateRemoteAccessAsync();
    }
}
