using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// The identified instrument as the program shows it: mATOS, or mAtosUnkn when the
    /// identity answer named no known type.
    /// </summary>
    public interface IDevice
    {
        string DeviceName { get; }

        Version DriverVersion { get; }
    }
}
