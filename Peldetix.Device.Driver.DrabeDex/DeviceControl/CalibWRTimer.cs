namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Timeout of a WR calibration: TimeOut counts the milliseconds waited; each process result
    /// (WR_ProcResult set) starts the count again.
    /// </summary>
    internal class CalibWRTimer
    {
        public int TimeOut;

        public void OnProcResult(object? sender, bool val)
        {
            if (val) TimeOut = 0;
        }
    }
}
