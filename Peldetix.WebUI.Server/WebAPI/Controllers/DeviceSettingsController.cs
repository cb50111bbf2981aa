/*
 * Exposes HTTP endpoints under /api/v1/settings for reading and changing application settings,
 * device settings and the system date and time, plus a tap label generator. Every handler except
 * GetDateTime wraps its work in a try/catch that logs a warning and returns a problem response
 * with a fixed message. The settings handlers delegate to the injected settings service. The two
 * PUT settings handlers write first and then read back, so the reply shows what the service now
 * reports rather than echoing the posted body. Changing the date and time also asks the auth
 * service for a refreshed token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Peldetix.Device.TransformerTable.TapLabeling;
using Peldetix.WebUI.Server.Authentication;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.WebAPI.Controllers;

[Route("/api/v1/settings")]
[ApiController]
public class DeviceSettingsController : ControllerBase
{
    private readonly ILogger<DeviceSettingsController> _logger;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Used only by SetDateTimeAsync to obtain a refreshed token after the clock change.
    /// </summary>
    private readonly IAuthService _authorizationService;

    public DeviceSettingsController(ILogger<DeviceSettingsController> logger, ISettingsService settings, IAuthService authorizationService)
    {
        _logger = logger;
        _settings = settings;
        _authorizationService = authorizationService;
    }

    /// <summary>
    ///  Get application settings
    /// </summary>
    /// <returns>Application settings</returns>
    [HttpGet("application")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<ApplicationSettings>> GetApplicationSettingsAsync()
    {
        try
        {
            var result = await _settings.GetApplicationSettingsAsync().ConfigureAwait(false);
            return Ok(result);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to get settings.");
            return Problem("Unable to get settings.");
        }
    }

    /// <summary>
    ///  Put application settings
    /// </summary>
    /// <returns>Application settings</returns>
    [HttpPut("application")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<ApplicationSettings>> PutApplicationSettingsAsync([FromBody] ApplicationSettings value)
    {
        try
        {
            // The update must finish before the read on the next line, otherwise the reply could
            // show the settings from before the write.
            await _settings.UpdateApplicationSettingsAsync(value).ConfigureAwait(false);
            var result = await _settings.GetApplicationSettingsAsync().ConfigureAwait(false);
            return Ok(result);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to update settings.");
            return Problem("Unable to update settings.");
        }
    }

    /// <summary>
    ///  Get device settings
    /// </summary>
    /// <returns>Device application settings</returns>
    [HttpGet("device")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<DeviceInformationDto>> GetDeviceSettingsAsync()
    {
        try
        {
            // The DTO converts implicitly to ActionResult, which produces a 200 response carrying
            // the value.
            return await _settings.GetDeviceInformationAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to get device settings.");
            return Problem("Unable to get device settings.");
        }
    }

    /// <summary>
    ///  Put device settings
    /// </summary>
    [HttpPut("device")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<DeviceInformationDto>> PutDeviceSettingsAsync([FromBody] DeviceSettingsDto body)
    {
        try
        {
            await _settings.SetDeviceSettingsAsync(body).ConfigureAwait(false);
            return await _settings.GetDeviceInformationAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to update device settings.");
            return Problem("Unable to update device settings.");
        }
    }

    /// <summary>
    ///  Get Device date time
    /// </summary>
    /// <returns>date time</returns>
    [HttpGet("date-time")]
    [AllowAnonymous]
    [ProducesResponseType(200)]
    public ActionResult<DateTimeOffset> GetDateTime()
    {
        // Uses the server's local time with its offset. There is no service call here, so there is
        // nothing to catch.
        return Ok(new DateTimeInformationDto() { DateTime = DateTimeOffset.Now });
    }


    /// <summary>
    ///  Set device date time
    /// </summary>
    [HttpPut("date-time")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<LoginResultDto>> SetDateTimeAsync([FromBody] DateTimeDto body)
    {
        try
        {
            // A null SystemTime becomes 0, the Unix epoch, and 60 would be one minute past it.
            // This value only feeds the log line. The service receives the raw nullable value.
            var dateTime = DateTimeOffset.FromUnixTimeSeconds(body.SystemTime ?? 0);
            _logger.LogInformation("Update date/time: timezone: {TimeZone} {SystemTime}", body.Timezone, dateTime);
            var result = await _settings.ChangeDateTimeAsync(body.Timezone, body.SystemTime).ConfigureAwait(false);
            // The token is requested whatever the outcome, but it is returned only when the
            // service reports success. A false result yields a problem response instead.
            var refreshToken = _authorizationService.RefreshToken(HttpContext);

            return result ? Ok(refreshToken) : Problem("Unable to set date/time");
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to update date/time.");
            return Problem("Unable to update date/time.");
        }
    }

    /// <summary>
    ///  Generate tap labels.
    /// </summary>
    [HttpPost("taps")]
    [ProducesResponseType(typeof(TapLabelDto[]), 200)]
    public ActionResult<TapLabelDto[]> GetTapLabels([FromBody] TapLabelGeneratorParamsDto param)
    {
        try
        {
            // The enum values are cast to int and used as list indices, so enum order must match
            // list order. An out-of-range value throws, and the catch turns that into a problem
            // response.
            var schema = TapLabelGeneration.ListSchemata[(int)param.TapSchema];
            var neutral = TapLabelGeneration.ListNeutrals[(int)param.ChangeOverSchema];
            var taps = new TapLabelGeneration(param.TapCount, schema, neutral, param.ChangeOverCount, param.TapOffset, param.RoundVoltage);
            // The array and the loop use the generator's TapCount, not param.TapCount, so they
            // always agree with the count the generator holds.
            var result = new TapLabelDto[taps.TapCount];
            for (var i = 0; i < taps.TapCount; i ++)
            {
                var label = taps.GetLabel(i);
                // Index is the zero-based position passed to both GetLabel and CalcUnom. For
                // example, with a count of three, the entries get indices 0, 1 and 2.
                result[i] = new TapLabelDto 
                {
                    Index = i,
                    Label = label,
                    Voltage = taps.CalcUnom(i, param.MinVoltage, param.MaxVoltage), 
                };
            }

            // The array converts implicitly to a 200 response.
            return result;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to get tap labels.");
            return Problem("Unable to get tap labels.");
        }
    }
}
