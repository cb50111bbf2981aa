/*
 * Serves profile listing, reading the current profile and switching profiles, each delegating to
 * IProfileService, with failures logged and returned as 500 problems.
 */
using Microsoft.AspNetCore.Mvc;
using Peldetix.Measurement.Dtos;
using Peldetix.WebUI.Server.Services;

namespace Peldetix.WebUI.Server.WebAPI.Controllers
{
    [Route("api/v1/profiles")]
    [ApiController]
    public class ProfilesController : ControllerBase
    {
        private readonly ILogger<ProfilesController> _logger;
        private readonly IProfileService _profileService;
        public ProfilesController(ILogger<ProfilesController> logger,
                                   IProfileService profileService)
        {
            _logger = logger;
            _profileService = profileService;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        public ActionResult<ListResultDto<ProfileDto>> GetAll()
        {
            // There is no try/catch here, so an exception from GetProfiles is left to the
            // framework. The DTO converts implicitly to the ActionResult.
            return _profileService.GetProfiles();
        }

        [HttpGet("current")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<ProfileDto>> GetCurrentAsync()
        {
            try
            {
                var currentProfile = await _profileService.GetCurrentProfileAsync().ConfigureAwait(false);
                return Ok(currentProfile);
            }
            catch (Exception ex)
            {
                // On failure, control falls out of the catch to the Problem below, which returns
                // 500 with a fixed text.
                _logger.LogWarning(ex, $"Unable to get current profile.");
            }
            return Problem("Unable to get current profile.");
        }

        [HttpPut("current/{id}")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> SetCurrentAsync([FromRoute] string id)
        {
            // Only blank IDs are rejected here, with 400. Whether a non-blank ID names a real
            // profile is left to SetProfileAsync, whose exceptions become a 500.
            if (string.IsNullOrWhiteSpace(id))
            {
                return ValidationProblem("Invalid profile ID.");
            }

            try
            {
                await _profileService.SetProfileAsync(id).ConfigureAwait(false);
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Unable to set current profile: new ID = '{id}'.");
            }
            return Problem("Unable to set current profile.");
        }
    }
}
