/*
 * Kind, short name, licence rule and result counting of the winding resistance test.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistance
{
    public static class WrHelpers
    {
        public const MeasurementKind WindingResistanceKind = MeasurementKind.WindingResistance;

        public const string Shortname = "WR";

        public const string AbbreviateResultsName = "wr";

        /// <summary>
        /// Winding resistance is part of the instrument's firmware licence.
        /// </summary>
        public static bool CheckLicense(ICollection<LicenseOption> validOptions)
        {
            return validOptions.Contains(LicenseOption.Firmware);
        }

        public static bool AreTemperaturesEnabled(WrMethodSettings settings)
        {
            return settings.TemperatureSettings.AreTemperaturesEnabled;
        }

        /// <summary>
        /// One test per tap and phase on each side.
        /// </summary>
        public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo)
        {
            return (transformerMethodInfo.HSideTapCount + transformerMethodInfo.XSideTapCount) * transformerMethodInfo.AvailablePhases.Length;
        }

        public static int GetCompletedTestCount(WrResultsModelV3 results)
        {
            return EnumerateResults(results).Count(x => x.Timestamp != null);
        }

        public static DateTimeOffset? GetLastResultTimestamp(WrResultsModelV3 results)
        {
            return EnumerateResults(results).Max(x => x.Timestamp);
        }

        /// <summary>
        /// Stored resistances keep their own temperatures, so only a change of the temperature
        /// probes invalidates them.
        /// </summary>
        public static bool DoesNewSettingsInvalidateResults(WrMethodSettings oldSettings, WrMethodSettings newSettings)
        {
            return TemperatureHelpers.AreTemperatureSettingsDifferent(oldSettings.TemperatureSettings, newSettings.TemperatureSettings);
        }

        /// <summary>
        /// The driver parameter of one single measurement with the settings' test currents,
        /// stability condition and temperature probes. Nameplate and tap changer are added by the
        /// caller.
        /// </summary>
        public static WRMeasureParameter CreateMeasureParameter(WrMethodSettings settings, mAtosMeasMode measMode, string caption, string mode)
        {
            WRPSTestCurrent_H hTestCurrent = WRPSTestCurrent_H.Verify(settings.HSideCurrent);
            WRPSTestCurrent_L xTestCurrent = WRPSTestCurrent_L.Verify(settings.XSideCurrent);

            return new WRMeasureParameter
            {
                MeasMode = measMode,
                Caption = new mAtosCaption(caption),
                MeasureTime = new WRMeasureSingle(),
                ItestH = hTestCurrent,
                ItestL = xTestCurrent,
                GoParameter = new mAtosGoParameter(caption, mode, true),
                StabilityAssistant = new WRStabilityAssistant(settings.StabilityCondition),
                TempCalc = TemperatureHelpers.GetTempCalc(settings.TemperatureSettings),
                TimeOffset = new WRTimeOffset(0, 0),
            };
        }

        /// <summary>
        /// Converts one channel of a driver result into a result DTO and, when store is set, keeps
        /// it in the side result of its side connection, replacing an earlier reading of the same
        /// tap and phase. A connection without that side's result is only shown.
        /// </summary>
        internal static WrMeasurementResultDto AddResult(this WrResultProvider resultProvider, bool isHSide, Transformer.ePPPN connection, int tapIndex, string phase, GotResultWR.ChR channel, GotResultWR wrResult, bool store)
        {
            var result = new WrResult
            {
                Timestamp = DateTimeOffset.Now,
                WindingIndex = isHSide ? resultProvider.TransformerMethodInfo.HSideWindingIndex : resultProvider.TransformerMethodInfo.XSideWindingIndex,
                TapIndex = tapIndex,
                Phase = phase,
                ITest = channel.I,
                ActualResistance = channel.R,
                Temperatures = wrResult.TempsMeasured.ToArray(),
                CalculatedTemperature = wrResult.Tempcalc
            };

            if (store && resultProvider.SideResultsForConnectionExists(isHSide, connection))
            {
                resultProvider.GetSideResultsForConnection(isHSide, connection).Results[result.Key] = result;
            }

            return resultProvider.ConvertWindingResistanceResult(result, isHSide);
        }

        private static IEnumerable<WrResult> EnumerateResults(WrResultsModelV3 results)
        {
            return results.SideResults.Values.SelectMany(x => x.Results.Values);
        }
    }
}
