/*
 * Three WRConverterBase_L subclasses that differ only in the converter each constructor stores: a
 * length converter built from a reference length and unit, a reference-resistance converter from
 * tk and tempRef, and a temperature converter from tk, tref and rref.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRConverterLength_L : WRConverterBase_L
    {
        public WRConverterLength_L(string Caption, double RefLength_m, WRConverterLengthBase.Length LengthUnit ) : base(Caption) {
            converter = new WRConverterLengthBase(RefLength_m, LengthUnit);
        }
    }

    public class WRConverterRref_L : WRConverterBase_L
    {
        public WRConverterRref_L(string Caption, double tk, double tempRef) : base(Caption)
        {
            converter = new WRConverterRrefBase(tk, tempRef);
        }
    }
    
    public class WRConverterTemp_L : WRConverterBase_L {
        public WRConverterTemp_L(string Caption, double tk, double tref, double rref) : base(Caption) {
            converter = new WRConverterTempBase(tk, tref, rref);
        }
    }
}
