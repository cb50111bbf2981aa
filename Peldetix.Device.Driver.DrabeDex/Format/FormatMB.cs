/*
 * Defines two MB display formatters, for P1 in percent and for voltage using the Fmt_9000_prefix
 * group with double.MaxValue as its second number.
 */
namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public static class FormatMB
    {
        public class MB_P1 : Formater2
        {
            public MB_P1()
            {
                SetParameter("MB P1", "%", FormatInfoGrp.Fmt_P1, 0.0, 1.2);
            }
        }

        public class MB_Volt : Formater2
        {
            public MB_Volt()
            {
                SetParameter("MB Volt", "V", FormatInfoGrp.Fmt_9000_prefix, 0.00001, double.MaxValue);
            }
        }

    }

}
