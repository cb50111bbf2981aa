/*
 * A parameter variant fixed to the base arguments "LL", "?" and true, with nothing of its own.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

// ReSharper disable once CheckNamespace

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosGoParameterNone : mAtosGoParameter
    {
        public mAtosGoParameterNone() : base("LL", "?", true) { }

    }
}
