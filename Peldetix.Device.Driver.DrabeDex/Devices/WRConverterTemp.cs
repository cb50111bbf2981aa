/*
 * Estimates winding temperature from a measured resistance by inverting the linear resistance
 * model: T = R / Rref · (TK + Tref) − TK. Convert writes that temperature in °C as ConvertVal of
 * the H or L channel, and WRConverterTemp_H attaches the converter to channel H.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRConverterTempBase : IWRConverter
    {
        /// <summary> Copper Temperature coefficient </summary>
        public const double TK_Copper = 234.5;

        /// <summary> Aluminium Temperature coefficient </summary>
        public const double TK_Alu = 225;

        /// <summary> Temperature constant </summary>
        public double TK;

        /// <summary> Expected temperature at Rref </summary>
        public double Tref;

        /// <summary> Dc resistance value for Tref </summary>
        public double Rref;

        public string Unit { get; protected set; }

        public WRConverterTempBase(double tk, double tref, double rref)
        {
            TK = tk;
            Tref = tref;
            Rref = rref;
            Unit = "°C";
        }

        public double CalcTemp(double Rm)
        {
            // Example for copper with Rref 1 Ω at 20 °C: a reading of 1.1 Ω gives 1.1 · 254.5 −
            // 234.5 = 45.45 °C; an Rref of zero divides to infinity or NaN.
            return (Rm / Rref) * (TK + Tref) - TK;
        }

        public void Convert(char Ch, GotResultWR res)
        {
            // Any channel letter other than H or L leaves the result untouched.
            switch (Ch)
            {
                case 'H':
                    res.CHR_1.ConvertUnit = Unit;
                    res.CHR_1.ConvertVal = CalcTemp(res.CHR_1.R);
                    return;
                case 'L':
                    res.CHR_2.ConvertUnit = Unit;
                    res.CHR_2.ConvertVal = CalcTemp(res.CHR_2.R);
                    return;
            }
        }

    }

    public class WRConverterTemp_H : WRConverterBase_H
    {
        public WRConverterTemp_H(string Caption, double tk, double tref, double rref) : base(Caption)
        {
            converter = new WRConverterTempBase(tk, tref, rref);
        }
    }
}
