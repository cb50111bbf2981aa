using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Converts the resistance of channel Ch ('H' = R1, 'L' = R2) of a WR result into another
    /// quantity, written to that channel's ConvertVal and ConvertUnit.
    /// </summary>
    public interface IWRConverter
    {
        void Convert(char Ch, GotResultWR res);
    }
}
