/*
 * Holds a licensed option with its remaining days. A license counts as valid only while at least
 * one day remains, so zero or negative days mean it has expired.
 */
#nullable disable


namespace Peldetix.WebUI.Server.Services
{
    [System.Diagnostics.DebuggerDisplay("{Option}: RemainingDays={RemainingDays}, IsValid={IsValid}")]
    public class License
    {
        public License()
        {
        }

        public License(Peldetix.MeasurementMethod.LicenseOption option, int remainingDays)
        {
            Option = option;
            RemainingDays = remainingDays;
        }

        public Peldetix.MeasurementMethod.LicenseOption Option { get; set; }

        public int RemainingDays { get; set; }

        public bool IsValid => RemainingDays > 0;
    }
}
