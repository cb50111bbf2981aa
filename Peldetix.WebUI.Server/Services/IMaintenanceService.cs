/*
 * Declares maintenance tasks: running service codes, starting an update from a file, setting the
 * calibration due date, exporting logs and confirming a processing step.
 */
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

public interface IMaintenanceService
{
    Task<ProcessingDto> RunServiceCodeAsync(string code);
    void StartUpdate(string updateFilePath);
    void UpdateCalibrationDueDate(DateTimeOffset date);
    Task<bool> ExportLogsAsync();
    Task ConfirmProcessingAsync(string confirmId);
}
