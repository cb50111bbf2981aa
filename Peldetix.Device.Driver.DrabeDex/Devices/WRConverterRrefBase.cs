/*
 * Corrects a measured resistance to a reference temperature with R_ref = R · (TK + T_ref) / (TK +
 * T_meas), where TK is the material constant. The result-based Convert takes the measured
 * temperature from the result's Tempcalc and writes ohms into the H or L channel. The numeric
 * overload serves single values and passes NaN through. WRConverterRref_H offers a copper 25 °C
 * instance.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRConverterRrefBase : IWRConverter
    {
        /// <summary> Copper Temperature coefficient </summary>
        public const double TK_Copper = 234.5;

        /// <summary> Aluminium Temperature coefficient </summary>
        public const double TK_Alu = 225;

        /// <summary> Temperature constant </summary>
        public double TK;

        /// <summary> Temperature reference for the conversion </summary>
        public double TempRef;

        public string Unit { get; protected set; }

        public WRConverterRrefBase(double tk, double tempRef)
        {
            TK = tk;
            TempRef = tempRef;
            Unit = "Ω";
        }

        /// <summary>
        /// Example for copper from 75 °C to 25 °C: (234.5 + 25) / (234.5 + 75) = 259.5 / 309.5 ≈
        /// 0.838, so 1.000 Ω reads 0.838 Ω.
        /// </summary>
        public double CalcFactor(double T_from, double T_to)
        {
            return (TK + T_to) / (TK + T_from);
        }

        public void Convert(char Ch, GotResultWR res)
        {
            // The factor comes from res.Tempcalc and is the same for both channels.
            double factor = CalcFactor(res.Tempcalc, TempRef);
            switch (Ch)
            {
                case 'H':
                    res.CHR_1.ConvertUnit = Unit;
                    res.CHR_1.ConvertVal = res.CHR_1.R * factor;
                    return;
                case 'L':
                    res.CHR_2.ConvertUnit = Unit;
                    res.CHR_2.ConvertVal = res.CHR_2.R * factor;
                    return;
            }
        }

        public double Convert(double Rmeas, double Temp)
        {
            // NaN in either input returns NaN at once; otherwise the result equals the
            // result-based path for the same temperature.
            if (double.IsNaN(Temp) || double.IsNaN(Rmeas)) return double.NaN;
            double factor = CalcFactor(Temp, TempRef);
            return Rmeas * factor;
        }

    }

    public class WRConverterRref_H : WRConverterBase_H
    {
        public WRConverterRref_H(string Caption, double tk, double tempRef) : base(Caption)
        {
            converter = new WRConverterRrefBase(tk, tempRef);
        }

        /// <summary>
        /// Copper constant 234.5 with a reference of 25 °C, applied to channel H.
        /// </summary>
        public static WRConverterRref_H Convert_Cu_25 = new("Cu 25°", WRConverterRrefBase.TK_Copper, 25);
    }
}
