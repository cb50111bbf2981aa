/*
 * Wraps a ParaTest so it can be passed on as a ratio test parameter.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class WRTestParameter
{
    public ParaTest Test;

    public WRTestParameter(ParaTest test)
    {
        Test = test;
    }
}
