/*
 * Wraps a caption string as a command object whose device response is ignored, because ExecResp
 * does nothing.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class mAtosCaption : mATOSCommand, ICaption
{
    public mAtosCaption(string Caption) : base(Caption)
    {

    }

    public override void ExecResp(RYI_Responds rsp)
    {
    }
}
