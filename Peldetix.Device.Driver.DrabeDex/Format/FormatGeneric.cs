/*
 * Display formatters for generic quantities: temperature, a quality figure, relative times, rated
 * and test voltages, and two generator values. Each is a Formater2 subclass. Most only pass a
 * name, unit, format group and two bounds, either through the base constructor or through
 * SetParameter. The time formatters and TempF override Format_Val_Pre_Unit to convert the value or
 * lay it out themselves, and return number, prefix and unit as FmtData.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public static class FormatGeneric
    {

        /// <summary>
        /// Temperature in Celsius, 0 to 500.
        /// </summary>
        public class Temp : Formater2
        {
            public Temp() : base("TempC", "°", FormatInfoGrp.Fmt_Temp_F1, 0, 500) { }
        }

        public class TempF : Formater2
        {
            /// <summary>
            /// The upper bound of 950 is in Fahrenheit and roughly matches the 500 °C limit.
            /// </summary>
            public TempF() : base("TempF", "°", FormatInfoGrp.Fmt_Temp_F_F1, 0, 950) { }

            public override FmtData Format_Val_Pre_Unit(IFormatProvider formatProvider, double value)
            {
                // The value comes in as Celsius and is converted before formatting, e.g. 100 gives
                // 212.
                var tmp = FormatBase.Celcius2Fahrenheit(value);
                return base.Format_Val_Pre_Unit(formatProvider, tmp);
            }
        }

        public class MeasQ : Formater2
        {
            /// <summary>
            /// Reuses the temperature one-decimal format group, with bounds 0 to 9.95.
            /// </summary>
            public MeasQ() : base("MQual", "", FormatInfoGrp.Fmt_Temp_F1, 0, 9.95) { }
        }

        public class RelTime : Formater2
        {
            public override string Unit(double value) => "s";

            string _FormatNumber(IFormatProvider provider, double value)
            {
                return value.ToString("F1", provider);
            }

            public override FmtData Format_Val_Pre_Unit(IFormatProvider formatProvider, double Val)
            {
                // Always one decimal in the provider's style, with an empty prefix and unit "s";
                // e.g. 12.34 gives "12.3".
                return new FmtData(_FormatNumber(formatProvider, Val), "", "s");
            }
        }

        public class RelTime_hmmss : Formater2
        {
            public override string Unit(double value) => "";

            /// <summary>
            /// Values below one hour show as mm:ss (3599 gives "59:59"); from 3600 on, h:mm:ss is
            /// used ("1:00:00").
            /// </summary>
            string _FormatNumber(IFormatProvider provider, double value)
            {
                if (value < 3600)
                {
                    // The mm field holds only the minutes part of the TimeSpan and drops whole
                    // hours, which is why this branch is limited to values below 3600.
                    return TimeSpan.FromSeconds(value).ToString(@"mm\:ss", provider);
                }
                else
                {
                    var ts = TimeSpan.FromSeconds(value);
                    // TotalHours is cut to whole hours and does not wrap at 24, so 90000 s gives
                    // "25" plus ":00:00", i.e. "25:00:00".
                    return ((long)ts.TotalHours).ToString(provider) + ts.ToString(@"\:mm\:ss", provider);
                }
            }

            public override FmtData Format_Val_Pre_Unit(IFormatProvider formatProvider, double Val)
            {
                return new FmtData(_FormatNumber(formatProvider, Val), "", "");
            }
        }

        public class Urated_kV : Formater2
        {
            /// <summary>
            /// Same as Urated_V but with the kilo format group.
            /// </summary>
            public Urated_kV() : base("UratedkV", "V", FormatInfoGrp.Fmt_90000_k, 100, 9.9e6) { }
        }

        public class Utest_V : Formater2
        {
            /// <summary>
            /// Unlike Urated_V, the lower bound is 1 instead of 100.
            /// </summary>
            public Utest_V() : base("UtestV", "V", FormatInfoGrp.Fmt_Unom_V, 1, 9.9e6) { }
        }

        public class Urated_V : Formater2
        {
            public Urated_V() : base("UratedV", "V", FormatInfoGrp.Fmt_Unom_V, 100, 9.9e6) { }
        }

        public class Gen_P2 : Formater2
        {
            public Gen_P2()
            {
                // Set in the constructor body through SetParameter rather than through a base
                // constructor call; the bounds are 0 and 1.2.
                SetParameter("Gen P2", "%", FormatInfoGrp.Fmt_P2, 0, 1.2);
            }
        }

        public class Gen_P1 : Formater2
        {
            public Gen_P1()
            {
                SetParameter("Gen P1", "%", FormatInfoGrp.Fmt_P1, 0, 1.2);
            }
        }


    }
}
