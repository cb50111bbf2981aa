/*
 * Declares what the server calls on the instrument: start-up and shutdown, temperature and
 * tap-position reads, tap changes, tap stepping and raw asynchronous commands.
 */
using Peldetix.Device.Driver.DrabeDex.Temperature;
using Peldetix.Device.Driver.Lib.Printer;

namespace Peldetix.WebUI.Server.Services;

public interface IDeviceControlAdapter
{
    IPrinter? Printer { get; }
    bool IsMeasurementRunning { get; }

    void Initialize();
    void Shutdown();
    TemperatureValues GetLastTemperatures();
    int[] GetCurrentTapPositions(string testObjectId, int windingCount);
    void ChangeTapPosition(string testObjectId, int windingCount, int windingIndex, int tapIndex);
    /// <summary>
    /// delayInSeconds is 0.2 when the caller omits it.
    /// </summary>
    void StartGoTap(bool goNextTap, double pulseTimeInSeconds, double delayInSeconds = 0.200);
    void SendDeviceAsyncCommand(string command);
}
