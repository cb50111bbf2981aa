/*
 * Holds heat-run constants and small rules shared by the factory, the formatters and result
 * handling. These cover the license check, which settings changes invalidate results, how tests
 * are counted, and how the selected oil probes map to TemperatureSettings.
 */
using System.Linq;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.HeatRunTest
{
    internal static class HrtHelpers
    {
        public const MeasurementKind HeatRunTestKind = MeasurementKind.HeatRunTest;
        public const string Shortname = "HRT";
        public const string AbbreviateResultsName = "hrt";
        public static readonly LicenseOption License = LicenseOption.AutomaticHeatRunTest;

        /// <summary>
        /// Both the heat-run license option and the Firmware option must be present; either one alone returns
        /// false.
        /// </summary>
        public static bool CheckLicense(System.Collections.Generic.ICollection<LicenseOption> validOptions)
        {
            return validOptions.Contains(License) && validOptions.Contains(LicenseOption.Firmware);
        }

        /// <summary>
        /// True when any setting that shapes the measurement itself changes: connection mode or
        /// alternative, phase, either side's current, interval, count or fixed-interval mode.
        /// Analysis settings are not compared, so changing only them returns false.
        /// </summary>
        public static bool DoesNewSettingsInvalidateResults(HrtMethodSettings oldSettings, HrtMethodSettings newSettings)
        {
            return oldSettings.Connection.PowerSupplyMode != newSettings.Connection.PowerSupplyMode
                || oldSettings.Connection.AlternativeValue != newSettings.Connection.AlternativeValue
                || oldSettings.Phase != newSettings.Phase
                || !oldSettings.HSideCurrent.AreValuesEquals(newSettings.HSideCurrent)
                || !oldSettings.XSideCurrent.AreValuesEquals(newSettings.XSideCurrent)
                || oldSettings.MeasurementInterval != newSettings.MeasurementInterval
                || oldSettings.MeasurementCount != newSettings.MeasurementCount
                || oldSettings.UseFixIntervalTime != newSettings.UseFixIntervalTime;
        }

        /// <summary>
        /// One test per configured measurement, so the planned count is MeasurementCount.
        /// </summary>
        public static int CalculateTestCount(HrtMethodSettings settings)
        {
            return settings.MeasurementCount;
        }

        public static int GetCompletedTestCount(HrtResultsModel result)
        {
            return result.Results.Count;
        }

        public static System.DateTimeOffset? GetLastResultTimestamp(HrtResultsModel result)
        {
            return result.Results.Max(x => x.Timestamp);
        }

        public static TemperatureSettings GetOilTemperatureSettings(this HrtAnalysisSettings analysisSettings)
        {
            // Outside the TemperatureProbe model, a default TemperatureSettings is returned
            // regardless of TemperatureProbes.
            if (analysisSettings.OilTemperatureModel != OilTemperatureModel.TemperatureProbe)
                return new TemperatureSettings();
            // Probe numbers 1 to 5 enable T1 to T5; any other number in TemperatureProbes is
            // ignored, and the external probe is always off.
            return new TemperatureSettings()
            {
                EnableT1Probe = analysisSettings.TemperatureProbes.Contains(1),
                EnableT2Probe = analysisSettings.TemperatureProbes.Contains(2),
                EnableT3Probe = analysisSettings.TemperatureProbes.Contains(3),
                EnableT4Probe = analysisSettings.TemperatureProbes.Contains(4),
                EnableT5Probe = analysisSettings.TemperatureProbes.Contains(5),
                EnableTExternal = false,
                ExternalTemperature = null,
            };
        }
    }
}
