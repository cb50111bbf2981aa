/*
 * Binds a converter to channel H: Convert passes 'H' and the result to the IWRConverter set by a
 * subclass, and does nothing while that field is null.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRConverterBase_H : WRConverterBase
    {
        public WRConverterBase_H(string Caption) : base('H', Caption) { }

        /// <inheritdoc />
        public override void Convert(GotResultWR res)
        {
            converter?.Convert('H', res);
        }
    }
}
