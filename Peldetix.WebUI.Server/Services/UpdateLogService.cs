/*
 * Appends time-stamped lines to a log file whose path comes from configuration. A run starts with
 * a full date header, and each entry gets the time of day. Every write goes through Append, which
 * holds a lock, creates the directory if needed, and logs a warning instead of throwing when the
 * file cannot be written.
 */
using Peldetix.Service.Device;

namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// Appends licence changes and built-in test results to the update log (config key
/// "UpdateLogFile"), which the log export collects.
/// </summary>
public class UpdateLogService : IUpdateLogService
{
    private readonly ILogger<UpdateLogService> _logger;
    /// <summary>
    /// Keeps appends by this instance from running at the same time, so two lines never mix.
    /// </summary>
    private readonly object _lockObject = new();

    public UpdateLogService(ILogger<UpdateLogService> logger, IConfiguration configuration)
    {
        _logger = logger;
        // The fixed path is used when "UpdateLogFile" is missing or null.
        UpdateLogFile = configuration.GetValue<string>("UpdateLogFile") ?? "/var/www/drabedex-log/update.log";
    }

    public string UpdateLogFile { get; }

    public void WriteStartHeader()
    {
        // Example header: "===== 2024-01-02 13:45:00 +01:00 =====" with the local offset.
        Append($"===== {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} =====");
    }

    public void WriteEntry(string message)
    {
        Append($"{DateTimeOffset.Now:HH:mm:ss} {message}");
    }

    private void Append(string line)
    {
        try
        {
            lock (_lockObject)
            {
                var directory = Path.GetDirectoryName(UpdateLogFile);
                // GetDirectoryName gives an empty result for a bare file name, so no directory is
                // created and the file is written in the working directory.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.AppendAllText(UpdateLogFile, line + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, $"Unable to write update log '{UpdateLogFile}'.");
        }
    }
}
