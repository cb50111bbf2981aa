/*
 * Scales the measured winding resistance to ohms per chosen length unit. The constructor picks the
 * unit text and a factor equal to the unit's length in metres divided by the conductor's reference
 * length. Convert multiplies the H or L channel resistance by that factor and writes value and
 * unit into the result. WRConverterLength_H attaches this converter to channel H.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{

    public class WRConverterLengthBase : IWRConverter
    {
        public enum Length
        {
            /// <summary> no conversion </summary>
            none,
            m,
            km,
            /// <summary> hecto meter = 100m </summary>
            hm,
            /// <summary> mile = 1609.344m </summary>
            mi,
            /// <summary> foot = 0.3048m </summary>
            ft,
            /// <summary> 100ft </summary>
            hft,
            /// <summary> 1000ft </summary>
            kft,
        }


        /// <summary>
        /// The unit's length in metres over RefLength_m; e.g. km with 250 m gives 4, so 0.5 Ω reads
        /// 2 Ω/km.
        /// </summary>
        public double ScaleFactor;

        public string Unit { get; protected set; }

        public const double ft = 0.3048;

        public WRConverterLengthBase(double RefLength_m, Length LengthUnit)
        {
            switch (LengthUnit)
            {
                // With no length unit the factor is 1 and RefLength_m is ignored.
                case Length.none:
                    Unit = "Ω";
                    ScaleFactor = 1;
                    return;

                case Length.m:
                    Unit = "Ω/m";
                    // RefLength_m is divided as a double, so zero gives an infinite factor rather
                    // than an exception.
                    ScaleFactor = 1 / RefLength_m;
                    return;

                case Length.km:
                    Unit = "Ω/km";
                    ScaleFactor = 1000 / RefLength_m;
                    return;

                case Length.hm:
                    Unit = "Ω/100m";
                    ScaleFactor = 100 / RefLength_m;
                    return;

                case Length.mi:
                    Unit = "Ω/mi";
                    ScaleFactor = 1609.344 / RefLength_m;
                    return;

                case Length.ft:
                    Unit = "Ω/ft";
                    ScaleFactor = ft / RefLength_m;
                    return;

                case Length.hft:
                    Unit = "Ω/100ft";
                    ScaleFactor = 30.48 / RefLength_m;
                    return;

                case Length.kft:
                    Unit = "Ω/1000ft";
                    ScaleFactor = 304.8 / RefLength_m;
                    return;
            }
            // Reached only for a Length value outside the named members, since every case returns.
            throw new ArgumentOutOfRangeException(nameof(LengthUnit), LengthUnit, null);
        }

        /// <inheritdoc />
        public void Convert(char Ch, GotResultWR res)
        {
            // Any channel letter other than H or L leaves the result untouched.
            switch (Ch)
            {
                case 'H':
                    res.CHR_1.ConvertUnit = Unit;
                    res.CHR_1.ConvertVal = res.CHR_1.R * ScaleFactor;
                    return;
                case 'L':
                    res.CHR_2.ConvertUnit = Unit;
                    res.CHR_2.ConvertVal = res.CHR_2.R * ScaleFactor;
                    return;
            }
        }

    }

    public class WRConverterLength_H : WRConverterBase_H
    {
        public WRConverterLength_H(string Caption, double RefLength_m, WRConverterLengthBase.Length LengthUnit)
            : base(Caption)
        {
            converter = new WRConverterLengthBase(RefLength_m, LengthUnit);
        }

    }
}
