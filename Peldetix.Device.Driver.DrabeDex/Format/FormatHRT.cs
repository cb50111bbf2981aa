/*
 * Formats HRT Tw by dividing the value by 60 before base formatting, so an input of 90 is shown as
 * 1.5 with unit min.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public static class FormatHRT
    {
        public class HRT_Tw : Formater2
        {
            public HRT_Tw() : base("HRT Tw", "min", FormatInfoGrp.Fmt_F2_7, 0.09, 90000) { }

            public override FmtData Format_Val_Pre_Unit(IFormatProvider formatProvider, double value)
            {
                return base.Format_Val_Pre_Unit(formatProvider, value / 60);
            }
        }
    }
}
