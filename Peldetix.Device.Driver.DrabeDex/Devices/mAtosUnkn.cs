/*
 * Represents an mAtos device whose model is unknown. It reports "mAtos ?" as its name and carries
 * a flag set at construction.
 */
using Peldetix.Device.Driver.DrabeDex;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosUnkn : mATOS, IDevice
    {
        public mAtosUnkn(bool canOpenSerialPort = true)
        {
            CanOpenSerialPort = canOpenSerialPort;
        }

        public override string DeviceName => "mAtos ?";

        public bool CanOpenSerialPort { get; }
    }
}
