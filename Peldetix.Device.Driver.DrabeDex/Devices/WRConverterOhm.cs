/*
 * Passes the measured resistance through unchanged, in ohms, for the H or L channel. The _H and _L
 * classes attach it to their channel, and each exposes one shared static instance.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRConverterOhmBase : IWRConverter
    {
        public string Unit { get; protected set; }

        public WRConverterOhmBase()
        {
            Unit = "Ω";
        }

        /// <summary>
        /// Copies R into ConvertVal so the result shows plain ohms; other channel letters change
        /// nothing.
        /// </summary>
        public void Convert(char Ch, GotResultWR res)
        {
            switch (Ch)
            {
                case 'H':
                    res.CHR_1.ConvertUnit = Unit;
                    res.CHR_1.ConvertVal = res.CHR_1.R;
                    return;
                case 'L':
                    res.CHR_2.ConvertUnit = Unit;
                    res.CHR_2.ConvertVal = res.CHR_2.R;
                    return;
            }
        }

    }

    public class WRConverterOhm_H : WRConverterBase_H
    {
        /// <summary>
        /// A single static instance shared by all callers; it only copies R and applies no
        /// temperature factor.
        /// </summary>
        public static WRConverterOhm_H Convert_Cu_25 = new("R[Ω]");

        public WRConverterOhm_H(string Caption) : base(Caption)
        {
            converter = new WRConverterOhmBase();
        }
    }

    public class WRConverterOhm_L : WRConverterBase_L
    {
        public static WRConverterOhm_L Convert_Cu_25 = new("R[Ω]");

        public WRConverterOhm_L(string Caption) : base(Caption)
        {
            converter = new WRConverterOhmBase();
        }
    }
}
