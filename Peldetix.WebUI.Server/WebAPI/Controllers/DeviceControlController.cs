/*
 * ASP.NET Core controller that exposes HTTP endpoints for reading device temperatures,
 * auto-detecting transformer properties, stepping and recording tap positions, running self tests
 * and driving the printer. Most actions that touch hardware first check the device adapter's
 * IsMeasurementRunning flag and answer 409 while a measurement is active. Each action's work runs
 * inside a try/catch that logs the exception and turns it into a Problem response, which defaults
 * to status 500. Tap go-up and go-down share GoTapAsync, which starts the device pulse, pushes a
 * once-per-second countdown to the hub's master client and only then stores the new tap index. The
 * controller keeps no state of its own between requests beyond the injected services.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Peldetix.Device.Driver.DrabeDex.Temperature;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.Services.Tests;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.WebAPI.Controllers
{
  [Route("/api/v1/device")]
  [ApiController]
  public class DeviceControlController : ControllerBase
  {
    private readonly ILogger<DeviceControlController> _logger;
    /// <summary>
    /// Device adapter used for the running-measurement check on most actions, for temperature
    /// readings and for reading and changing tap positions.
    /// </summary>
    private readonly IDeviceControlAdapter _device;
    private readonly IAutoDetect _autoDetect;
    private readonly IPrintingService _printing;
    /// <summary>
    /// Used only by GoTapAsync, to push "GoTap" progress messages to the master client while a tap
    /// change runs.
    /// </summary>
    private readonly IHubController _hubController;

    public DeviceControlController(ILogger<DeviceControlController> logger, IDeviceControlAdapter device, IAutoDetect autoDetect, IPrintingService printing, IHubController hubController)
    {
      _logger = logger;
      _device = device;
      _autoDetect = autoDetect;
      _printing = printing;
      _hubController = hubController;
    }

    /// <summary>
    /// Gets the last temperature measured by the device.
    /// </summary>
    [HttpGet("temperatures")]
    [ProducesResponseType(200)]
    public ActionResult<TemperaturesDto> GetLastTemperatures()
    {
      // Channels that report NaN reach the client as null, so the JSON holds no NaN values.
      static double? ToNullable(double value) => double.IsNaN(value) ? null : value;

      try
      {
        TemperatureValues temps = _device.GetLastTemperatures();
        // Reads indexes 0 to 4, so Temperatures must hold at least five values; a shorter array
        // throws, and the catch below turns that into a 500 Problem.
        return Ok(new TemperaturesDto
        {
          T1 = ToNullable(temps.Temperatures[0]),
          T2 = ToNullable(temps.Temperatures[1]),
          T3 = ToNullable(temps.Temperatures[2]),
          T4 = ToNullable(temps.Temperatures[3]),
          T5 = ToNullable(temps.Temperatures[4]),
        });
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Temperature reading failed.");
        // Unlike the tap and self-test actions, the exception message goes back to the caller in
        // the problem detail.
        return Problem("Temperature reading failed: " + ex.Message);
      }
    }

    [HttpPost]
    [Route("detect/vector-group")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public async Task<ActionResult<AutoDetectResultDto>> DetectVectorGroupAsync(DetectTransformerInfoDto command)
    {
      try
      {
        // The check sits inside the try, so an exception from the adapter property also becomes a
        // Problem response instead of escaping.
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }
        int? vectorGroup = await _autoDetect.QueryTransformerVectorGroupAsync(command).ConfigureAwait(false);
        // Only Vector is filled in; the other result fields keep their defaults.
        return new AutoDetectResultDto()
        {
          Vector = vectorGroup
        };
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to detect transformer vector.");
        return Problem("Unable to detect transformer vector: " + ex.Message);
      }
    }

    [HttpPost]
    [Route("detect/phase-shift")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public async Task<ActionResult<AutoDetectResultDto>> DetectPhaseShiftAsync(DetectTransformerInfoDto command)
    {
      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }
        double? phaseShift = await _autoDetect.QueryTransformerPhaseShiftAsync(command).ConfigureAwait(false);
        // Only PhaseShift is filled in, so a caller can tell which detection produced the result.
        return new AutoDetectResultDto()
        {
          PhaseShift = phaseShift
        };
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to detect transformer phase shift.");
        return Problem("Unable to detect transformer phase shift: " + ex.Message);
      }
    }

    [HttpPost]
    [Route("detect/winding-configurations")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public async Task<ActionResult<AutoDetectResultDto>> DetectWindingConfigurationAsync(DetectTestObjectDto testObjectInfo)
    {
      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }
        // The service already returns an AutoDetectResultDto, which converts implicitly to the
        // ActionResult and is sent with status 200.
        return await _autoDetect.QueryTransformerConfigurationAsync(testObjectInfo).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to detect transformer windings.");
        return Problem("Unable to detect transformer windings: " + ex.Message);
      }
    }

    [HttpPost]
    [Route("detect/optimal-test-voltage/{measurement}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public async Task<ActionResult<AutoDetectResultDto>> DetectOptimalTestVoltageAsync([FromRoute] MeasurementKind measurement, [FromBody] TransformerConfiguration configuration)
    {
      // Runs before the try, so an unsupported kind gets a 400 validation problem without touching
      // the device; only these four kinds are accepted.
      if (measurement != MeasurementKind.Magnetising && measurement != MeasurementKind.ExciteTest && measurement != MeasurementKind.SC_I && measurement != MeasurementKind.SC_II)
      {
        return ValidationProblem($"Invalid measurement: '{measurement}'.");
      }

      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }

        // The query task is chosen per kind and awaited once below, so every branch shares the
        // same await, result and error handling.
        Task<double?> voltageTask;
        switch (measurement)
        {
          // Magnetising and ExciteTest share the same voltage query.
          case MeasurementKind.Magnetising:
          case MeasurementKind.ExciteTest:
            voltageTask = _autoDetect.QueryOptimalTrTestVoltageAsync(configuration);
            break;

          // SC_I and SC_II call the same query and differ only in the second argument: 50 for SC_I
          // and 10 for SC_II.
          case MeasurementKind.SC_I:
            voltageTask = _autoDetect.QueryOptimalSciTestVoltageAsync(configuration, 50d);
            break;

          case MeasurementKind.SC_II:
            voltageTask = _autoDetect.QueryOptimalSciTestVoltageAsync(configuration, 10d);
            break;

          // The guard above rules this branch out; if it were reached, the catch would turn the
          // exception into a 500 Problem.
          default:
            throw new ArgumentOutOfRangeException(nameof(measurement), measurement, null);
        }
        double? voltage = await voltageTask.ConfigureAwait(false);
        return new AutoDetectResultDto()
        {
          Voltage = voltage
        };
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to detect test voltage.");
        return Problem("Unable to detect test voltage: " + ex.Message);
      }
    }

    [HttpPost]
    [Route("transformer-info")]
    [ProducesResponseType(200)]
    public ActionResult<TransformerInfoDto> GetTransformerInfo([FromBody] TransformerConfiguration configuration)
    {
      try
      {
        // The result comes from the posted configuration alone; there is no device call and no
        // running-measurement check.
        return configuration.GetInformation();
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to get transformer information.");
        return Problem("Unable to get transformer information: " + ex.Message);
      }
    }

    [HttpGet("tap/positions")]
    [ProducesResponseType(200)]
    public ActionResult<TapPositionsDto> GetTapPositions([FromQuery] string testObjectId, [FromQuery] int windingCount)
    {
      try
      {
        // There is no running-measurement check here; on failure the response omits the exception
        // message and only a warning is logged.
        return new TapPositionsDto(_device.GetCurrentTapPositions(testObjectId, windingCount));
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Unable to get tap positions.");
        return Problem("Unable to get tap positions.");
      }
    }

    [HttpPut("tap/position")]
    [ProducesResponseType(200)]
    public IActionResult SetTapPosition([FromQuery] string testObjectId, [FromQuery] int windingCount, [FromQuery] int windingIndex, [FromQuery] int currentTapIndex)
    {
      try
      {
        // This is the same call GoTapAsync makes after its pulse, but here no pulse is driven and
        // no running-measurement check is made.
        _device.ChangeTapPosition(testObjectId, windingCount, windingIndex, currentTapIndex);
        return Ok();
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Unable to set tap position.");
        return Problem("Unable to set tap position.");
      }
    }

    [HttpPost("tap/go-up")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> GoTapUpAsync([FromBody] GoTapDto configuration)
    {
      // Both endpoints defer to GoTapAsync; the flag picks the direction.
      return await GoTapAsync(true, configuration);
    }

    [HttpPost("tap/go-down")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> GoTapDownAsync([FromBody] GoTapDto configuration)
    {
      return await GoTapAsync(false, configuration);
    }

    private async Task<IActionResult> GoTapAsync(bool goNextTap, GoTapDto configuration)
    {
      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }

        // The current index must lie in 0 to TapCount-1, and the move must stay in range. For
        // example, with TapCount 5, index 4 cannot go up and index 0 cannot go down. The 400
        // result is returned from inside the try block.
        if (configuration.CurrentTapIndex >= configuration.TapCount || configuration.CurrentTapIndex < 0 || (goNextTap && configuration.CurrentTapIndex >= configuration.TapCount - 1) || (!goNextTap && configuration.CurrentTapIndex <= 0))
        {
          return ValidationProblem("Invalid tap configuration.");
        }

        int toTapIndex = goNextTap ? configuration.CurrentTapIndex + 1 : configuration.CurrentTapIndex - 1;

        // Both countdowns drop by one for each one-second loop step. The pulse countdown may run
        // past zero and is clamped to zero when sent.
        int remainingPulseTime = configuration.PulseDuration;
        int remainingTransitionTime = configuration.TapChangeDuration;

        double switchDelay = 0.1; // Allow time for relays to restore.

        GoTapDataDto dto = new()
        {
          WindingIndex = configuration.WindingIndex,
          FromTapIndex = configuration.CurrentTapIndex,
          ToTapIndex = toTapIndex
        };

        // The same switchDelay goes to the device and to the wait that follows, so countdown
        // messages start only after the relays have had time to switch.
        _device.StartGoTap(goNextTap, configuration.PulseDuration, switchDelay);
        await Task.Delay(TimeSpan.FromSeconds(switchDelay));   // allow relays to switch

        // The loop runs once per second of TapChangeDuration, so the HTTP request stays open for
        // about 0.1 s plus that many seconds. For example, with TapChangeDuration 3 and
        // PulseDuration 1, it sends (pulse 1, transition 3), (0, 2) and (0, 1), then the final (0,
        // 0). A duration of zero or less skips the loop.
        while (remainingTransitionTime > 0)
        {
          dto.RemainingPulseTime = Math.Max(0, remainingPulseTime);
          dto.RemainingTransitionTime = remainingTransitionTime;
          await _hubController.SendToMasterAsync("GoTap", dto);
          await Task.Delay(1000); // Every second
          --remainingTransitionTime;
          --remainingPulseTime;
        }

        // The closing message with both counts at zero tells the client the change has finished,
        // even if the loop never ran.
        dto.RemainingPulseTime = 0;
        dto.RemainingTransitionTime = 0;
        await _hubController.SendToMasterAsync("GoTap", dto);

        // The new index is stored only after the countdown. If sending or the delay throws, the
        // position is left unchanged and a 500 Problem is returned.
        _device.ChangeTapPosition(configuration.TestObjectId, configuration.WindingCount,
          configuration.WindingIndex, toTapIndex);

        return Ok();
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to change tap.");
        return Problem("Unable to change tap.");
      }
    }

    [HttpPost("stop-detect")]
    [ProducesResponseType(200)]
    public ActionResult Stop()
    {
      try
      {
        // The reason string goes to the auto-detect service; this action makes no
        // running-measurement check.
        _autoDetect.Stop("User stopped");
        return Ok();
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Unable to stop auto detect / tests.");
        return Problem("Unable to stop auto detect / tests.");
      }
    }

    [HttpPost("start-self-tests")]
    [ProducesResponseType(200)]
    public ActionResult<bool> StartSelfTests([FromBody] SelfTestStartDto selfTestStarts)
    {
      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }

        // Returns 200 with the service's boolean; a false result is not treated as an error.
        bool started = _autoDetect.StartSelfTests(selfTestStarts.SelfTestsToRun);
        return Ok(started);
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Unable to start self tests.");
        return Problem("Unable to start self tests.");
      }
    }

    [HttpPost("printer/print-report")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public async Task<ActionResult<PrinterStatusDto>> PrintReportAsync([FromBody] SingleReportParametersDto parameters)
    {
      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }

        // The print outcome maps to a status of Ready or Error, and both are returned with 200;
        // only exceptions produce a Problem.
        bool success = await _printing.PrintReportAsync(parameters).ConfigureAwait(false);
        return CreatePrinterStatusResult(success ? PrinterStatusDto.StateEnum.Ready : PrinterStatusDto.StateEnum.Error);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to print report.");
        return Problem("Unable to print report: " + ex.Message);
      }
    }

    [HttpPost("printer/feed-paper")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public ActionResult<PrinterStatusDto> PrinterFeedPaper([FromBody] Peldetix.WebUI.Server.WebAPI.Models.NoParamsDto body)
    {
      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }

        // Same mapping as PrintReportAsync: false from the service becomes an Error state in a 200
        // response.
        bool success = _printing.FeedPaper();
        return CreatePrinterStatusResult(success ? PrinterStatusDto.StateEnum.Ready : PrinterStatusDto.StateEnum.Error);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to feed paper.");
        return Problem("Unable to feed paper: " + ex.Message);
      }
    }

    [HttpPost("printer/reset")]
    [ProducesResponseType(200)]
    [ProducesResponseType(409)]
    public ActionResult<PrinterStatusDto> PrinterReset([FromBody] Peldetix.WebUI.Server.WebAPI.Models.NoParamsDto body)
    {
      try
      {
        if (_device.IsMeasurementRunning)
        {
          return Problem("Measurement is running.", statusCode: 409);
        }

        bool success = _printing.Reset();
        return CreatePrinterStatusResult(success ? PrinterStatusDto.StateEnum.Ready : PrinterStatusDto.StateEnum.Error);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to reset printer.");
        return Problem("Unable to reset printer: " + ex.Message);
      }
    }

    [HttpPost("printer/print-test-charset")]
    [ProducesResponseType(200)]
    public ActionResult<PrinterStatusDto> PrintTestCharset([FromBody] Peldetix.WebUI.Server.WebAPI.Models.NoParamsDto body)
    {
      try
      {
        // There is no running-measurement check here, and the state is always Ready unless
        // PrintTestPage throws.
        _printing.PrintTestPage();

        return CreatePrinterStatusResult(PrinterStatusDto.StateEnum.Ready);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unable to print test page.");
        return Problem("Unable to print test page: " + ex.Message);
      }
    }

    /// <summary>
    /// Wraps the state in a DTO; the implicit conversion to ActionResult makes it a 200 response.
    /// </summary>
    private ActionResult<PrinterStatusDto> CreatePrinterStatusResult(PrinterStatusDto.StateEnum state)
    {
      PrinterStatusDto result = new()
      {
        State = state
      };
      return result;
    }
  }
}
