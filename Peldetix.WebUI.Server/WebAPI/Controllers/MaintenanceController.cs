/*
 * Thin HTTP layer over IMaintenanceService for running service codes, confirming processing,
 * starting an update, exporting logs and setting the calibration due date. Each action does a
 * little input checking, delegates to the service, and turns any exception into a logged error
 * plus a problem response. Running a service code returns the service's ProcessingDto to the
 * client. Confirming processing takes a confirmation id and returns only a status.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.WebAPI.Controllers
{
    /// <summary>
    /// Provide operations related to device maintenance such running a service code,
    /// installing an update, viewing device logs, etc.
    /// </summary>
    [Route("/api/v1/maintenance")]
    [ApiController]
    public class MaintenanceController : ControllerBase
    {
        private readonly ILogger<MaintenanceController> _logger;

        /// <summary>
        /// All device operations go through this service; the controller keeps no state of its own.
        /// </summary>
        private readonly IMaintenanceService _maintenance;

        public MaintenanceController(ILogger<MaintenanceController> logger, IMaintenanceService maintenance)
        {
            _logger = logger;
            _maintenance = maintenance;
        }

        [HttpPost("service-code")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<ProcessingDto>> RunServiceCodeAsync(ServiceCodeDto code)
        {
            try
            {
                // Only the length is checked: the code must be exactly four characters. A null
                // code throws NullReferenceException here, which the catch below handles the same
                // way.
                if (code.ServiceCode.Length != 4) 
                {
                    // Thrown inside the try, so the client gets the generic problem response
                    // (status 500) rather than a 400; the message appears only in the log.
                    throw new ArgumentException("Service code must be four characters.", nameof(code.ServiceCode));
                }

                var proccessing = await _maintenance.RunServiceCodeAsync(code.ServiceCode).ConfigureAwait(false);

                return Ok(proccessing);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Unable to run service code {code.ServiceCode}.");
                return Problem($"Unable to run service code {code.ServiceCode}.");
            }
        }

        [HttpPost("confirm-processing")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> ConfirmProcessingAsync([FromBody] ProcessingConfirmationDto confirmation)
        {
            try
            {
                // A blank confirmation id is thrown and caught below, like the service code check.
                if (string.IsNullOrWhiteSpace(confirmation.ConfirmationId))
                {
                    throw new ArgumentException("Invalid confirmation ID.", nameof(confirmation.ConfirmationId));
                }

                await _maintenance.ConfirmProcessingAsync(confirmation.ConfirmationId).ConfigureAwait(false);

                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Unable to confirm processing '{confirmation.ConfirmationId}'.");
                return Problem($"Unable to confirm processing.");
            }
        }

        [HttpPost("start-update")]
        [ProducesResponseType(200)]
        public IActionResult StartUpdate([FromBody] FwUpdateParameterDto body)
        {
            try
            {
                // A missing path is passed on as an empty string; the service decides how to
                // handle it.
                _maintenance.StartUpdate(body.UpdateFilePath ?? string.Empty);
                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Unable to start update.");
                // Unlike the other actions, this response includes the exception message.
                return Problem($"Unable to start update: {e.Message}");
            }
        }

        [HttpPost("export-logs")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> ExportLogsAsync()
        {
            try
            {
                var result = await _maintenance.ExportLogsAsync().ConfigureAwait(false);
                // Whatever the service returns is sent back as the response body.
                return Ok(result);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Unable to export logs.");
                return Problem($"Unable to export logs.");
            }
        }

        [HttpPut("calib-due-date")]
        [ProducesResponseType(200)]
        public IActionResult SetCalibrationDueDate([FromBody] DateTimeOffsetDto date)
        {
            try
            {
                // Only the DateTime part of the DTO value is passed to the service.
                _maintenance.UpdateCalibrationDueDate(date.DateTime);
                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Unable to set calibration due date.");
                return Problem($"Unable to set calibration due date.");
            }
        }
    }
}
