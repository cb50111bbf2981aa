/*
 * Serves anonymous read-only information: the firmware and system version strings from the
 * settings service, and whether remote access should start active. The version actions never
 * report failure as an error status; they log the exception and return the literal "-error-" with
 * 200. The remote-start query is further limited to requests from localhost.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.Util;

namespace Peldetix.WebUI.Server.WebAPI.Controllers;

[Route("/api/v1/info")]
[AllowAnonymous]
[ApiController]
public class InfoController : Controller
{
    private readonly ILogger<InfoController> _logger;

    private readonly ISettingsService _settingsService;

    public InfoController(ILogger<InfoController> logger, ISettingsService settingsService)
    {
        _logger = logger;
        _settingsService = settingsService;
    }

    [HttpGet("firmware-version")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<string>> GetFirmwareVersionAsync()
    {
        try
        {
            var result = await _settingsService.GetFirwareVersionAsync().ConfigureAwait(false);
            return Ok(result);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to get firmware version.");
            // The placeholder is returned as an ordinary value, so clients see it in place of a
            // version.
            return "-error-";
        }
    }

    [HttpGet("system-version")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<string>> GetSystemVersionAsync()
    {
        try
        {
            var result = await _settingsService.GetSystemVersionAsync().ConfigureAwait(false);
            return Ok(result);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to get system version.");
            return "-error-";
        }
    }

    [HttpGet("start-remote")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<bool>> ShouldStartWithRemoteActiveAsync()
    {
        // Requests not coming from the local machine get 403 before settings are read, even though
        // the class allows anonymous access.
        if (!Request.IsFromLocalhost())
            return Forbid();
        try
        {
            var result = await _settingsService.GetApplicationSettingsAsync().ConfigureAwait(false);
            // Both flags must be true, so remote access that is enabled but not set to start
            // active yields false.
            return Ok(result.EnableRemoteAccess && result.StartWithRemoteAccessActive);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to get start remote state.");
            return Problem("Unable to get  start remote state.");
        }
    }
}
