/*
 * Defines the TR display formatters. Most of them choose, in the constructor, a caption, unit,
 * format group and two numbers from a Reso value and pass them to SetParameter or the base
 * constructor. The base class then does the formatting. TR_Freq instead overrides both Unit and
 * Format_Val_Pre_Unit, producing its own text with at most one decimal.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public static class FormatTR
    {
        public class TR_Ratio : Formater2
        {
            public enum Reso
            {
                D3,
                D4,
                D5,
                D6_F
            }

            public TR_Ratio(Reso reso)
            {
                // Reso picks the digit group from Fmt_900 up to Fmt_900000. Only D6_F uses
                // double.MaxValue as the second number, and a Reso value outside the enum matches
                // no case, so SetParameter is not called.
                switch (reso)
                {
                    case Reso.D3: SetParameter("TR D3", "", FormatInfoGrp.Fmt_900_prefix, 1, 110000); break;
                    case Reso.D4: SetParameter("TR D4", "", FormatInfoGrp.Fmt_9000_prefix, 1, 110000); break;
                    case Reso.D5: SetParameter("TR D5", "", FormatInfoGrp.Fmt_90000_prefix, 1, 110000); break;
                    case Reso.D6_F: SetParameter("TR Full", "", FormatInfoGrp.Fmt_900000_prefix, 1, double.MaxValue); break;
                }
            }
        }

        public class TR_diff : Formater2
        {
            public TR_diff()
            {
                SetParameter("TR0P2", "%", FormatInfoGrp.Fmt_P2, 0.1, 1);
            }
        }

        public class TR_U : Formater2
        {
            public enum Reso
            {
                Urange,
                D6,
                D5,
                D4
            }

            public TR_U(Reso reso)
            {
                switch (reso)
                {
                    // Urange uses the fixed Fmt_F1_5 group with 1 and 300, while the digit
                    // resolutions share 0.001 and double.MaxValue.
                    case Reso.Urange: SetParameter("Urange", "V", FormatInfoGrp.Fmt_F1_5, 1, 300); break;
                    case Reso.D4: SetParameter("U 4D", "V", FormatInfoGrp.Fmt_9000_prefix, 0.001, double.MaxValue); break;
                    case Reso.D5: SetParameter("U 5D", "V", FormatInfoGrp.Fmt_90000_prefix, 0.001, double.MaxValue); break;
                    case Reso.D6: SetParameter("U 6D", "V", FormatInfoGrp.Fmt_900000_prefix, 0.001, double.MaxValue); break;
                };
            }
        }

        public class TR_Angle : Formater2
        {
            public enum Reso
            {
                F2,
                F3
            };

            /// <summary>
            /// The Reso argument is resolved directly in the base constructor call. F2, the
            /// default, selects Fmt_Angle; F3 selects Fmt_AngleF3.
            /// </summary>
            public TR_Angle(Reso reso = Reso.F2) : base("TR ", "°", reso == Reso.F2 ? FormatInfoGrp.Fmt_Angle : FormatInfoGrp.Fmt_AngleF3, 0, double.MaxValue)
            { }

        }

        public class TR_I : Formater2
        {
            public enum Reso
            {
                Itest,
                Imp_I1
            };


            public TR_I(Reso reso)
            {
                // Both cases use the same caption and numbers and differ only in format group.
                switch (reso)
                {
                    case Reso.Itest: SetParameter("I_test ", "A", FormatInfoGrp.Fmt_TRItest, 0.09, 3); break;
                    case Reso.Imp_I1: SetParameter("I_test ", "A", FormatInfoGrp.Fmt_90000_prefix, 0.09, 3); break;
                };
            }
        }

        public class TR_Freq : Formater2
        {
            public override string Unit(double value) => "Hz";

            /// <summary>
            /// Infinity and NaN are handled before any arithmetic. Other values are rounded to
            /// tenths with Math.Round's default to-even rule. For example, 50.25 gives 502.5, which
            /// rounds to 502 and prints as "50.2", and 50.04 gives 500, which prints as "50" with
            /// no decimal.
            /// </summary>
            string _FormatNumber(IFormatProvider provider, double value)
            {
                if (Double.IsInfinity(value)) return "∞";
                if (Double.IsNaN(value)) return "--.-";

                int ivalue = (int)Math.Round(value * 10, 0);

                string format;
                // The decimal is added only when the tenths digit is nonzero. The integer part
                // uses N0, so the provider's group separator appears, for example "1,234.5" under
                // the invariant culture.
                if ((ivalue % 10) != 0) format = "{0:N0}.{1}";
                else format = "{0:N0}";

                return string.Format(provider, format, (int)(ivalue / 10), ivalue % 10);
            }

            public override FmtData Format_Val_Pre_Unit(IFormatProvider formatProvider, double Val)
            {
                // The prefix is empty, so frequencies are never scaled by an SI prefix.
                return new FmtData(_FormatNumber(formatProvider, (double)Val), "", "Hz");
            }
        }

        public class TR_RLC : Formater2
        {
            public enum Reso
            {
                C,
                L,
                R,
                C4,
                L4,
                R4
            }

            public TR_RLC(Reso reso)
            {
                // C, L and R use the five-digit group and C4, L4 and R4 the four-digit group. Each
                // pair shares the same caption and numbers, except that R4 is captioned "Wid4".
                switch (reso)
                {
                    case Reso.C: SetParameter("Cap", "F", FormatInfoGrp.Fmt_90000_prefix, 0.000000000090, 3); break;
                    case Reso.C4: SetParameter("Cap", "F", FormatInfoGrp.Fmt_9000_prefix, 0.000000000090, 3); break;
                    case Reso.L: SetParameter("Ind ", "H", FormatInfoGrp.Fmt_90000_prefix, 0.000001, 10000); break;
                    case Reso.L4: SetParameter("Ind ", "H", FormatInfoGrp.Fmt_9000_prefix, 0.000001, 10000); break;
                    case Reso.R: SetParameter("Wid ", "Ω", FormatInfoGrp.Fmt_90000_prefix, 0.001, 10000000); break;
                    case Reso.R4: SetParameter("Wid4", "Ω", FormatInfoGrp.Fmt_9000_prefix, 0.001, 10000000); break;
                };
            }
        }
    }
}
