/*
 * Defines the WR display formatters for current, voltage, DC resistance and deviation. Each
 * constructor picks a caption, unit, format group and two numbers from its Reso value and passes
 * them to SetParameter, and the base class does the formatting. Within each class, the cases
 * differ mainly in digit group, with a few changing the first number.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public static class FormatWR
    {
        public class WR_I : Formater2
        {
            public enum Reso
            {
                IRange,
                D5,
                D6,
                Itest
            };
            public WR_I(Reso reso)
            {
                switch (reso)
                {
                    // IRange uses the fixed Fmt_F2_6 group. The other three share the caption
                    // "I_test " and the numbers 0.09 and 40, and differ only in digit group.
                    case Reso.IRange: SetParameter("WR Range", "A", FormatInfoGrp.Fmt_F2_6, 0.09, 40); break;
                    case Reso.Itest: SetParameter("I_test ", "A", FormatInfoGrp.Fmt_900_prefix, 0.09, 40); break;
                    case Reso.D5: SetParameter("I_test ", "A", FormatInfoGrp.Fmt_90000_prefix, 0.09, 40); break;
                    case Reso.D6: SetParameter("I_test ", "A", FormatInfoGrp.Fmt_900000_prefix, 0.09, 40); break;
                };
            }
        }

        public class WR_U : Formater2
        {
            public enum Reso
            {
                D6,
                D5,
                D4,
                D3
            };


            public WR_U(Reso reso)
            {
                switch (reso)
                {
                    // D3 passes 0.000001 as its first number, while D4 to D6 pass 0.00001.
                    case Reso.D3: SetParameter("U 3D", "V", FormatInfoGrp.Fmt_900_prefix, 0.000001, double.MaxValue); break;
                    case Reso.D4: SetParameter("U 4D", "V", FormatInfoGrp.Fmt_9000_prefix, 0.00001, double.MaxValue); break;
                    case Reso.D5: SetParameter("U 5D", "V", FormatInfoGrp.Fmt_90000_prefix, 0.00001, double.MaxValue); break;
                    case Reso.D6: SetParameter("U 6D", "V", FormatInfoGrp.Fmt_900000_prefix, 0.00001, double.MaxValue); break;
                };
            }
        }

        public class WR_Rdc : Formater2
        {
            public enum Reso
            {
                D4,
                D5,
                D6,
                D5minreso,
                D6minreso
            }

            public WR_Rdc(Reso reso)
            {
                // The minreso variants keep the digit group of D5 or D6 but pass 0.000001 instead
                // of 0.0001 as the first number. D4 also passes 0.000001.
                switch (reso)
                {
                    case Reso.D4: SetParameter("Wid ", "Ω", FormatInfoGrp.Fmt_9000_prefix, 0.000001, 10000000); break;
                    case Reso.D5: SetParameter("Wid ", "Ω", FormatInfoGrp.Fmt_90000_prefix, 0.0001, 10000000); break;
                    case Reso.D5minreso: SetParameter("Wid ", "Ω", FormatInfoGrp.Fmt_90000_prefix, 0.000001, 10000000); break;
                    case Reso.D6: SetParameter("Wid ", "Ω", FormatInfoGrp.Fmt_900000_prefix, 0.0001, 10000000); break;
                    case Reso.D6minreso: SetParameter("Wid ", "Ω", FormatInfoGrp.Fmt_900000_prefix, 0.000001, 10000000); break;
                };
            }
        }

        public class WR_Dev : Formater2
        {
            public WR_Dev()
            {
                // Deviation shown in percent with the Fmt_P2 group, using 0.0 and 1.0.
                SetParameter("WR0P2", "%", FormatInfoGrp.Fmt_P2, 0.0, 1.0);
            }
        }
    }
}
