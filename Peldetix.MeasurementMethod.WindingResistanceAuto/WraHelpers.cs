/*
 * Kind, short name, licence rule and counting of the auto-transformer winding resistance test, and
 * the conversion of a driver result into a reading of the two winding parts.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels;
using Peldetix.TestObject;
using Peldetix.TestObject.AutoTransformer;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto
{
    internal static class WraHelpers
    {
        public const MeasurementKind WraKind = MeasurementKind.WRA;

        public const string Shortname = "WRA";

        public const string AbbreviateResultsName = "wra";

        public static bool CheckLicense(ICollection<LicenseOption> validOptions)
        {
            return validOptions.Contains(LicenseOption.Firmware);
        }

        /// <summary>
        /// Readings run over the taps of the H side when it has a tap changer, otherwise over the X
        /// side's.
        /// </summary>
        public static TapChangerSide GetTapChangerSide(TransformerMethodInfo transformerMethodInfo)
        {
            return transformerMethodInfo.HSideTapCount > 1 || transformerMethodInfo.XSideTapCount <= 1 ? TapChangerSide.HSide : TapChangerSide.XSide;
        }

        public static int GetTapCount(TransformerMethodInfo transformerMethodInfo, TapChangerSide side)
        {
            return side == TapChangerSide.HSide ? transformerMethodInfo.HSideTapCount : transformerMethodInfo.XSideTapCount;
        }

        /// <summary>
        /// One test per tap and phase of the measured winding parts.
        /// </summary>
        public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo)
        {
            return GetTapCount(transformerMethodInfo, GetTapChangerSide(transformerMethodInfo)) * transformerMethodInfo.AvailablePhases.Length;
        }

        public static IEnumerable<WraResult> EnumerateResults(WraResultsModel results)
        {
            return results.MeasureResults.Values.SelectMany(x => x.Results.Values);
        }

        public static int GetCompletedTestCount(WraResultsModel results) => EnumerateResults(results).Count(x => x.Timestamp != null);

        public static DateTimeOffset? GetLastResultTimestamp(WraResultsModel results) => EnumerateResults(results).Max(x => x.Timestamp);

        public static bool DoesNewSettingsInvalidateResults(WraMethodSettings oldSettings, WraMethodSettings newSettings)
        {
            return TemperatureHelpers.AreTemperatureSettingsDifferent(oldSettings.TemperatureSettings, newSettings.TemperatureSettings);
        }

        /// <summary>
        /// Channel 1 carries the first winding part. Channel 2 carries the second part of the
        /// combined measurements and the only part of the others (RCommon, RInline, RX), as
        /// AutoWindingResistanceHelpers gives its terminals; a part is taken only when the measuring
        /// mode marks its channel valid.
        /// </summary>
        public static WraResult CreateResult(GotResultWR wrResult, AutoMeasure measure, int tapIndex, string phase)
        {
            var measMode = wrResult.MeasParameter?.MeasMode;
            var result = new WraResult
            {
                Timestamp = DateTimeOffset.Now,
                TapIndex = tapIndex,
                Phase = phase,
                Temperatures = wrResult.TempsMeasured.ToArray(),
                CalculatedTemperature = wrResult.Tempcalc
            };

            if (measMode?.WR_R1valid == true)
            {
                result.ActualResistancePart1 = wrResult.CHR_1.R;
                result.ITest = wrResult.CHR_1.I;
            }

            if (measMode?.WR_R2valid == true)
            {
                if (AutoWindingResistanceHelpers.GetWindingPart2(measure) == AutoWindingPart.None)
                {
                    result.ActualResistancePart1 = wrResult.CHR_2.R;
                }
                else
                {
                    result.ActualResistancePart2 = wrResult.CHR_2.R;
                }

                result.ITest ??= wrResult.CHR_2.I;
            }

            return result;
        }
    }
}
