/*
 * Binds a converter to channel L: Convert passes 'L' and the result to the IWRConverter set by a
 * subclass, and does nothing while that field is null.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRConverterBase_L : WRConverterBase
    {
        public WRConverterBase_L(string Caption) : base('L', Caption) { }

        /// <inheritdoc />
        public override void Convert(GotResultWR res)
        {
            converter?.Convert('L', res);
        }
    }

}
