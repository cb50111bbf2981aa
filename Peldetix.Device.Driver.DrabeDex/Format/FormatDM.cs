/*
 * Defines two DM display formatters, for P1 in percent and flux in Vs, each fixing a caption,
 * unit, format group and two numbers through SetParameter.
 */
namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public static class FormatDM
    {
        public class DM_P1 : Formater2
        {
            public DM_P1() { SetParameter("DM P1", "%", FormatInfoGrp.Fmt_P1, 0.0, 1.2); }
        }

        public class DM_Flux : Formater2
        {
            public DM_Flux() { SetParameter("DM Flux", "Vs", FormatInfoGrp.Fmt_DMFlux, 0.09, 90000); }
        }
    }
}
