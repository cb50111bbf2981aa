/*
 * Builds two device commands, one that writes an offset for a channel and two indices, and one
 * that clears the offsets.
 */
namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WR_UU_PhotomosOffset : mATOSCommand
    {
        public WR_UU_PhotomosOffset(int ch, int p, int m, double uofs_uV)
        {
            // F1 with invariant culture gives a dot and one decimal, so channel 1, indices 2 and 3
            // and 12.34 send "WCPU1,2,3,12.3".
            Set("WR PhMos Offset", $"WCPU{ch},{p},{m},{uofs_uV.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
        }
    }

    public class WR_UU_PhotomosOffsetClear : mATOSCommand
    {
        public WR_UU_PhotomosOffsetClear()
        {
            Set("WR PhMos Offset Clear", "WCPUClear");
        }
    }
}
