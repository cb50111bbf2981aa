using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.WebUI.Server.Services;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// The instrument's messages in the server log, at a level that a normal log configuration keeps.
/// </summary>
public class DeviceControlLoggerTests
{
    [Fact]
    public void AFatalInstrumentMessageIsLoggedAsCritical()
    {
        Assert.Equal(LogLevel.Critical, DeviceControlLogger.ConvertMessageCategoryToLogLevel(DCMessage.eMessageCat.Fatal));
    }
}
