/*
 * Handles logins over HTTP. It passes the user name, the password and whether the request comes
 * from this machine to the auth service, and returns either the service's result or a 401 problem
 * response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Peldetix.WebUI.Server.Authentication;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.WebAPI.Controllers;

[Route("/api/v1/users")]
[ApiController]
public class UsersController : ControllerBase
{
    private readonly ILogger<UsersController> _logger;
    private readonly IAuthService _authService;

    public UsersController(ILogger<UsersController> logger, IAuthService authService)
    {
        _logger = logger;
        _authService = authService;
    }

    /// <summary>
    /// Logs in: the answer holds the token to send as "Authorization: Bearer …".
    /// </summary>
    [HttpPost("session")]
    [AllowAnonymous]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    public ActionResult<LoginResultDto> Login([FromBody] LoginDto login)
    {
        // The local flag comes from the connection's addresses: a loopback remote, a remote equal
        // to the local address, or no remote address all count as local.
        var result = _authService.Login(login.Username, login.Password, Request.IsFromLocalhost());
        if (result == null)
        {
            // A null result from the auth service becomes an RFC 7807 problem body with status
            // 401.
            return Problem("Invalid user name or password.", statusCode: StatusCodes.Status401Unauthorized);
        }

        return Ok(result);
    }
}
