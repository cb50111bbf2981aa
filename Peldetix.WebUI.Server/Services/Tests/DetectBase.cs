/*
 * Provides the shared lifecycle of a single detection run: a running flag, hooks that by default
 * claim nothing, and a cancellable wait for the run's answer. Subclasses set IsRunning, start a
 * device measurement, and call WaitResultAsync. Their hooks then resolve the wait with a value.
 * Stop and the end of measurement cancel the wait.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.WebUI.Server.Util;

namespace Peldetix.WebUI.Server.Services.Tests;

using Peldetix.Device.Driver.Lib.DeviceControl;

public abstract class DetectBase
{
    /// <summary>
    /// Token source of the wait in progress, so Stop and OnMeasurementRunning can cancel it. It is
    /// null when no wait is pending.
    /// </summary>
    private CancellationTokenSource _cts;

    protected DetectBase(ILogger<AutoDetect> logger, DeviceControlDev device)
    {
        Logger = logger;
        Device = device;
    }

    protected ILogger<AutoDetect> Logger { get; }
    protected DeviceControlDev Device { get; }

    public bool IsRunning { get; protected set; }

    public abstract string Name { get; }

    public virtual bool PreProcessMessage(DCMessage.Data msg)
    {
        return false;
    }

    public virtual bool PreProcessResult(GotResult result)
    {
        return false;
    }

    /// <summary>
    /// Only a false value has an effect here. It cancels any pending wait, so WaitResultAsync
    /// returns now rather than running on to its timeout.
    /// </summary>
    public virtual void OnMeasurementRunning(bool isMeasurementRunning)
    {
        if (!isMeasurementRunning)
        {
            _cts?.Cancel();
            Logger.LogInformation($"## {Name} ended. ##");
        }
    }

    public void Stop()
    {
        Device.StopMeasurement();
        _cts?.Cancel();
    }

    /// <summary>
    /// Waits for the result of a syncValue with a timeout. If the timeout expires, the detect operation is stopped.
    /// </summary>
    protected async Task<T> WaitResultAsync<T>(SyncValue<T> syncValue)
    {
        using var cts = new CancellationTokenSource();
        _cts = cts;
        var ret = await syncValue.WaitAsync(_cts.Token).ConfigureAwait(false);
        // A wait that was neither signaled nor cancelled ended on the SyncValue's own timeout, so
        // the measurement is stopped here. A cancelled wait came from Stop or the end of
        // measurement, so no second stop is issued.
        if (!syncValue.Signaled && !_cts.IsCancellationRequested)
        {
            Logger.LogInformation($"## {Name} stopped. ## reason: Timed out");
            Stop();
        }
        // Cleared before returning, so a later Stop or notification does not cancel an already
        // disposed source.
        _cts = null;
        return ret;
    }
}
