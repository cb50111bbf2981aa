using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.WebUI.Server.Services;

public class DeviceControlLogger
{
    private readonly ILogger<DeviceControlLogger> _logger;

    public DeviceControlLogger(ILogger<DeviceControlLogger> logger)
    {
        _logger = logger;
    }

    public static LogLevel ConvertMessageCategoryToLogLevel(DCMessage.eMessageCat category)
    {
        return category switch
        {
            DCMessage.eMessageCat.Info => LogLevel.Trace,
            DCMessage.eMessageCat.Error => LogLevel.Error,
            DCMessage.eMessageCat.Warning => LogLevel.Error,
            DCMessage.eMessageCat.Question => LogLevel.Warning,
            DCMessage.eMessageCat.Answer => LogLevel.Information,
            DCMessage.eMessageCat.Fatal => LogLevel.Critical,
            DCMessage.eMessageCat.Fail => LogLevel.Debug,
            DCMessage.eMessageCat.Success => LogLevel.Debug,
            _ => LogLevel.Debug,
        };
    }

    public void LogMessage(DCMessage.Data data)
    {
        LogLevel logLevel = ConvertMessageCategoryToLogLevel(data.Kat);

        _logger.Log(logLevel, $"Device message: {data.Kat} - {data.Message}");
    }

    public void LogState(StateItem currentState)
    {
        var stateMsg = currentState.ToString();
        if (currentState.SubGrp != null)
        {
            stateMsg += $"/{currentState.SubGrp}";
        }
        _logger.LogDebug("Device State: " + stateMsg);
    }

    public void LogNotification(NotificationEventArgs args)
    {
        _logger.LogError(args.ex, "Device Notification: " + args.ex.Message);
    }
}
