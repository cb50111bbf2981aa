/*
 * Holds a delay in milliseconds and the event it is synchronised to; only the RX choice makes
 * ExecCommand send anything.
 */
using System;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRTimeOffset : mATOSCommand
{
    public enum TimeOffsetSync
    {
        None = 0,
        Measurement = 1,
        WRStart = 2,
        RX = 3,
    }

    public readonly int TimeOffset_ms;
    public readonly TimeOffsetSync Sync;

    public bool isSyncWRStart => Sync == TimeOffsetSync.WRStart;
    public bool isResetRXTimer => Sync == TimeOffsetSync.RX;
    public bool isMeasurementStart => Sync == TimeOffsetSync.Measurement;

    public WRTimeOffset(TimeOffsetSync sync, double timeoffset_s = 0) : base("TimeOffset")
    {
        Sync = sync;
        // Rounds down to 200 ms steps and turns negative values into zero: 0.5 s gives 5 * 0.5 =
        // 2.5, cut to 2, so 400 ms.
        TimeOffset_ms = 200 * (int)Math.Max(0, timeoffset_s * 5);
    }

    public RYI_Responds ExecCommand()
    {
        if (isResetRXTimer) {
            // Resets the receive timer through the shared device driver and discards the reply
            // text.
            return  mATOSCommand.Dev._Drv.ExecCmd("wrSync", out string _); 
        }
        return RYI_Responds.cRYI_None;
    }

   
    public static WRTimeOffset SyncMeasurement = new WRTimeOffset(TimeOffsetSync.Measurement);
}
