/*
 * Exposes the measurement workflow as HTTP POST endpoints, each handing the work to
 * IMeasurementService and, for CSV files written to disk, also to IFileSystemService. One static
 * semaphore serializes the calls that change the active method or drive a run (entering and
 * leaving a method, starting, going continuous, going next) across all requests. Most
 * configuration, result and export endpoints instead refuse with 409 while IsMeasurementRunning is
 * true. Unexpected exceptions are logged and turned into problem responses with status 500. The
 * CSV endpoints are the exception: a missing document gives 404.
 */
using Microsoft.AspNetCore.Mvc;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.WebUI.Server.Services.Measurements;
using Peldetix.WebUI.Server.Services;

namespace Peldetix.WebUI.Server.WebAPI.Controllers
{
    [Route("/api/v1/measurement")]
    [ApiController]
    public class MeasurementController : ControllerBase
    {
        private readonly ILogger<MeasurementController> _logger;
        private readonly IMeasurementService _measurementService;
        private readonly IFileSystemService _fileSystemService;
        /// <summary>
        /// Static, so one permit is shared by every controller instance. ASP.NET Core creates a
        /// controller per request, so an instance field would serialize nothing. A max count of 1
        /// makes it a mutex, and each holder releases it in a finally block so an exception cannot
        /// leave it taken.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new(1, 1);

        public MeasurementController(ILogger<MeasurementController> logger,
                                     IMeasurementService measurementService,
                                     IFileSystemService fileSystemService)

        {
            _logger = logger;
            _measurementService = measurementService;
            _fileSystemService = fileSystemService;
        }

        [HttpPost("enter-method")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        public async Task<ActionResult> EnterMeasurementMethodAsync([FromBody] SelectedMeasurement selectedMeasurement)
        {
            // Taken before the running check, so the check and the enter call cannot be split by a
            // start or leave call, which wait on the same semaphore.
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is running.",
                        statusCode: StatusCodes.Status409Conflict);
                }

                await _measurementService.EnterMeasurementMethodAsync(selectedMeasurement).ConfigureAwait(false);
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to enter measurement method.");
                // The exception message goes to the client as the problem detail, unlike most
                // endpoints here, which return a fixed text.
                return Problem(ex.Message, title: "Unable to enter measurement method");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        [HttpPost("leave-method")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> LeaveMeasurementMethodAsync()
        {
            // No running check here, so leaving is not refused by this controller while a
            // measurement runs.
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                await _measurementService.LeaveMeasurementMethodAsync().ConfigureAwait(false);
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to leave measurement method.");
                return Problem("Unable to leave measurement method.");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        [HttpPost("start")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        public async Task<ActionResult<bool>> StartAsync([FromBody] StartMeasurementParameters parameters)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is already running.",
                        statusCode: StatusCodes.Status409Conflict);
                }

                // The checks run in a fixed order: 409 if running, then 400 if no method was
                // entered, then 403 if the method is not enabled. ActiveMethod is dereferenced
                // only after its null check.
                if (_measurementService.ActiveMethod == null)
                {
                    return ValidationProblem("No measurement method selected.");
                }

                if (!_measurementService.ActiveMethod.IsMethodEnabled)
                {
                    return Problem(
                        "No license available for this method.",
                        statusCode: StatusCodes.Status403Forbidden);
                }


                // The service's bool becomes the 200 body, so a start that returns false still
                // gives 200 and the client must inspect the value.
                var started = await _measurementService.StartMeasurementAsync(parameters).ConfigureAwait(false);
                return Ok(started);

            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to start measurement.");
                return Problem(ex.Message, title: "Unable to start measurement");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        [HttpPost("go-continuous")]
        [ProducesResponseType(200)]
        public ActionResult<bool> GoContinuous()
        {
            // Synchronous Wait blocks the request thread until any in-flight enter, leave or start
            // finishes, since those hold the same semaphore across their awaits.
            _semaphore.Wait();
            try
            {
                var result = _measurementService.GoContinuous();
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to go continuous.");
                return Problem("Unable to go continuous.");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        [HttpPost("go-next")]
        [ProducesResponseType(200)]
        public ActionResult<bool> GoNext()
        {
            _semaphore.Wait();
            try
            {
                var result = _measurementService.GoNext();
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to go next.");
                return Problem("Unable to go next.");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        [HttpPost("stop")]
        [ProducesResponseType(200)]
        public ActionResult Stop()
        {
            // Takes no semaphore and has no running check, so it does not queue behind a gated
            // call that is in progress.
            try
            {
                _measurementService.StopRunningMeasurement("User stopped.");
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to stop measurement.");
                return Problem("Unable to stop measurement.");
            }
        }

        [HttpPost("update-settings")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        public async Task<ActionResult<bool>> UpdateSettingsAsync([FromBody] MeasurementSettingsUpdate settingsUpdate)
        {
            try
            {
                // Settings may only change while no measurement runs. The service's bool result is
                // passed through as the body.
                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is running.",
                        statusCode: StatusCodes.Status409Conflict);
                }
                var result = await _measurementService.UpdateMeasurementSettingsAsync(settingsUpdate).ConfigureAwait(false);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to update measurement settings.");
                return Problem("Unable to update measurement settings.");
            }
        }

        [HttpPost("update-view")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        public ActionResult<bool> UpdateView([FromBody] MeasurementViewUpdate viewUpdate)
        {
            try
            {
                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is running.",
                        statusCode: StatusCodes.Status409Conflict);
                }

                var result = _measurementService.UpdateMeasurementView(viewUpdate);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to update measurement view.");
                return Problem("Unable to update measurement view.");
            }
        }

        [HttpPost("update-view-parameters")]
        [ProducesResponseType(200)]
        public ActionResult UpdateViewParameters([FromBody] Service.Models.ParametersDictionary parameters)
        {
            try
            {
                // Unlike update-view, view parameters are accepted even while a measurement is
                // running.
                _measurementService.UpdateMeasurementViewParameters(parameters);
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to update measurement view parameters.");
                return Problem("Unable to update measurement view parameters.");
            }
        }

        [HttpPost("taps/change-positions")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        public ActionResult ChangeTapPositions([FromQuery] int? hSideTapIndex, [FromQuery] int? xSideTapIndex)
        {
            try
            {
                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is running.",
                        statusCode: StatusCodes.Status409Conflict);
                }
                // Either index may be null. Both are passed to the service unchanged, and the
                // service decides what null means.
                _measurementService.ChangeTapPositions(hSideTapIndex, xSideTapIndex);
                return Ok();
            }
            catch (Exception ex)
            {

                // Both requested indices are written into the log text, so a failed change shows
                // what was asked for; a null index appears as empty.
                _logger.LogWarning(ex, $"Unable to change tap positions: hSide={hSideTapIndex}, xSide={xSideTapIndex}.");
                return Problem("Unable to change tap positions.");
            }
        }

        [HttpPost("taps/confirm-position-changed")]
        [ProducesResponseType(200)]
        public ActionResult ConfirmTapPositionChanged()
        {
            try
            {
                _measurementService.ConfirmMainTapChanged();
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to confirm tap position changed.");
                return Problem("Unable to confirm tap position changed.");
            }
        }

        [HttpPost("results/views")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        [ProducesResponseType(499)]
        public async Task<IActionResult> GetResultViewsAsync([FromBody] SelectedMeasurement selectedMeasurement, CancellationToken cancellationToken)
        {
            try
            {

                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is running.",
                        statusCode: StatusCodes.Status409Conflict);
                }

                // The service produces the views itself, and this endpoint only answers 200 with
                // no body. The request's CancellationToken lets the work stop when the client
                // disconnects.
                await _measurementService.GetResultViewsAsync(selectedMeasurement, cancellationToken).ConfigureAwait(false);
                return Ok();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general handler, logged only at debug level
                // and answered with 200.
                _logger.LogDebug("Get Results view canceled.");
                return Ok();
            }
            catch (Exception ex)
            {
                // The exception message becomes the problem detail.
                var problem = Problem(ex.Message, title: "Unable to get results");
                if (ex is OperationCanceledException)
                {
                    problem.StatusCode = StatusCodes.Status499ClientClosedRequest;
                }
                else
                {
                    _logger.LogWarning(ex, "Unable to get results views.");
                }
                return problem;
            }
        }

        [HttpPost("results/csv-export")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(409)]
        public async Task<ActionResult<Models.FileElementDto>> CreateCsvAsync([FromBody] Models.CsvExportDto parameters)
        {
            // The input checks come before the running check, so a bad path or name gives 400 even
            // during a measurement. Blank values are rejected before the file-system validators
            // see them.
            if (string.IsNullOrWhiteSpace(parameters.Path) || !_fileSystemService.ValidatePath(parameters.Path))
            {
                return ValidationProblem("Invalid path: '" + parameters.Path + "'.");
            }

            if (string.IsNullOrWhiteSpace(parameters.Name) || !_fileSystemService.ValidateFileName(parameters.Name))
            {
                return ValidationProblem("Invalid filename: '" + parameters.Name + "'.");
            }

            if (_measurementService.IsMeasurementRunning)
            {
                return Problem(
                    "Measurement is running.",
                    statusCode: StatusCodes.Status409Conflict);
            }

            try
            {
                // Path and Name are combined and canonicalized before the mount point is taken
                // from the result, so the write targets the resolved path. The null-forgiving
                // operators rest on the blank checks above.
                var fullFileName = _fileSystemService.Canonicalize(Path.Combine(parameters.Path!, parameters.Name!));

                var mountPoint = _fileSystemService.ExtractMountPoint(fullFileName);

                // The file is created and filled inside the callback given to WriteToUsbAsync
                // along with the mount point. The await using disposes the file stream when the
                // callback ends, before the file info is read below.
                await _fileSystemService.WriteToUsbAsync(mountPoint,
                    async () =>
                    {
                        await using var fileStream = _fileSystemService.CreateFile(fullFileName);
                        await _measurementService.GenerateCsvAsync(fileStream, parameters.SelectedMeasurement)
                        .ConfigureAwait(false);
                    })
                    .ConfigureAwait(false);

                // Success is confirmed by looking for the file afterwards. A missing file gives a
                // 500 whose text names the requested path rather than the canonical one.
                var fileInfo = _fileSystemService.GetFileInfo(fullFileName);
                if (fileInfo == null || !fileInfo.Exists)
                {
                    return Problem("Unable to create CSV file '" + Path.Combine(parameters.Path!, parameters.Name!) + "'.");
                }

                return Ok(_fileSystemService.ConvertToDto(fileInfo));
            }
            catch (Service.Repository.DocumentNotFoundException ex)
            {
                // A missing measurement document maps to 404. Any other exception becomes a
                // fixed-text 500.
                _logger.LogWarning(ex, "Document is missing for CSV export.");
                return NotFound();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to create CSV file.");
                return Problem("Unable to create CSV file.");
            }
        }

        [HttpPost("results/csv-download")]
        [DisableRequestSizeLimit]
        [ProducesResponseType(typeof(FileResult), 200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(409)]
        public async Task<IActionResult> DownloadCsvAsync([FromBody] Models.CsvExportDto parameters)
        {
            // Only Name is validated because nothing is written to disk; it is used as the
            // download file name.
            if (string.IsNullOrWhiteSpace(parameters.Name) || !_fileSystemService.ValidateFileName(parameters.Name))
            {
                return ValidationProblem("Invalid filename: '" + parameters.Name + "'.");
            }

            if (_measurementService.IsMeasurementRunning)
            {
                return Problem(
                    "Measurement is running.",
                    statusCode: StatusCodes.Status409Conflict);
            }

            try
            {
                // The CSV is built entirely in memory. 10240 is only the initial capacity, and the
                // stream grows as needed.
                var dataStream = new MemoryStream(10240);
                await _measurementService.GenerateCsvAsync(dataStream, parameters.SelectedMeasurement)
                .ConfigureAwait(false);
                // An empty result after generation is treated as a failure rather than sent as an
                // empty file.
                if (dataStream.Length == 0)
                {
                    _logger.LogWarning("Unable to create CSV. dataStream is empty.");
                    return Problem("Unable to create CSV.");
                }
                // Rewinds after writing. Without this, FileStreamResult would start reading at the
                // end and send nothing.
                dataStream.Position = 0;
                // Sent as text/plain with the client's name as the download name. The stream is
                // not disposed here because the result reads it after the action returns.
                return new FileStreamResult(dataStream, "text/plain") { FileDownloadName = parameters.Name };
            }
            catch (Service.Repository.DocumentNotFoundException ex)
            {
                _logger.LogWarning(ex, "Document is missing for CSV Export.");
                return NotFound();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to download CSV.");
                return Problem("Unable to download CSV.");
            }
        }

        [HttpPost("add-method")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        public async Task<ActionResult<Peldetix.Measurement.DbModels.InspectionModel>> AddMethodAsync(
            [FromBody] Models.AddMeasurementMethodDto newMethod)
        {
            try
            {
                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is running.",
                        statusCode: StatusCodes.Status409Conflict);
                }
                // The service returns the created InspectionModel, which becomes the 200 body.
                var inspection = await _measurementService.AddMeasurementMethodAsync(newMethod)
                    .ConfigureAwait(false);
                return Ok(inspection);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to add measurement method.");
                return Problem("Unable to add measurement method.");
            }
        }

        [HttpPost("print-actual-view")]
        [ProducesResponseType(200)]
        [ProducesResponseType(409)]
        public ActionResult PrintActualView()
        {
            try
            {
                if (_measurementService.IsMeasurementRunning)
                {
                    return Problem(
                        "Measurement is running",
                        statusCode: StatusCodes.Status409Conflict);
                }
                _measurementService.PrintActualView();
                return Ok();
            }
            catch (Exception ex)
            {
                // Printing failures are logged at error level, unlike the warnings elsewhere, and
                // the exception message is returned as the detail.
                _logger.LogError(ex, "Unable to print.");
                return Problem(ex.Message, title: "Unable to print");
            }
        }
    }
}
