using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.WebUI.Server.Services;

public class DeviceLogger
{
    private readonly ILogger<DeviceLogger> _logger;

    public DeviceLogger(ILogger<DeviceLogger> logger)
    {
        this._logger = logger;
        Logging.LogTextEvent = new LoggingTextEvent { ShowRelTime = true, Enabled = true };
        Logging.LogTextEvent.LogDataEvent += (_, message) => logger.LogTrace(message);
    }

    public void UpdateLogging()
    {
        Logging.LogAll.Clear();
        if (_logger.IsEnabled(LogLevel.Trace))
        {
            Logging.LogAll.Add(Logging.LogTextEvent);
        }
    }
}
