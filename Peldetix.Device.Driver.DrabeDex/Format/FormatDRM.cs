/*
 * Defines the DRM display formatters. Each class only fixes, through SetParameter in its
 * constructor, a caption, a unit, a format group and two numeric settings. The base class does all
 * the formatting. The percent formatters share Fmt_P1, the charge formatters share
 * Fmt_9000_prefix, and the time formatters use their own fixed groups.
 */
namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public static class FormatDRM
    {
        public class DRM_P1 : Formater2
        {
            public DRM_P1()
            {
                SetParameter("DRM P1", "%", FormatInfoGrp.Fmt_P1, 0.0, 1.3);
            }
        }


        public class DRM_Slope : Formater2
        {
            public DRM_Slope()
            {
                SetParameter("DRM Slope", "A/s", FormatInfoGrp.Fmt_DRMSlope, 0.01, 10000);
            }
        }

        public class DRM_SlopeP1 : Formater2
        {
            public DRM_SlopeP1()
            {
                // Reuses the Fmt_P1 group of DRM_P1 but shows the unit %/ms and takes 2.0 as its
                // second number.
                SetParameter("DRM Slope P1", "%/ms", FormatInfoGrp.Fmt_P1, 0.0, 2.0);
            }
        }


        public class DRM_ImAsec : Formater2
        {
            public DRM_ImAsec()
            {
                SetParameter("DRM_ImAs", "Asec", FormatInfoGrp.Fmt_9000_prefix, 0.01, 10000);
            }
        }

        public class DRM_ImAcyc : Formater2
        {
            public DRM_ImAcyc()
            {
                // Same format group as DRM_ImAsec, but with unit Acyc and 0.1 in place of 0.01.
                SetParameter("DRM_ImAcyc", "Acyc", FormatInfoGrp.Fmt_9000_prefix, 0.1, 10000);
            }
        }

        public class DRM_ImTime : Formater2
        {
            public DRM_ImTime()
            {
                SetParameter("DRM_ImTime", "s", FormatInfoGrp.Fmt_F2_6, 10, 99);
            }
        }


        public class DRM_I12Time : Formater2
        {
            public DRM_I12Time()
            {
                SetParameter("DRM_I12Time", "ms", FormatInfoGrp.Fmt_F1_7_m, 0.1, 90000);
            }
        }
    }
}
