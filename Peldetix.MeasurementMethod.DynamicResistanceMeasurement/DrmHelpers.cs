/*
 * Collects the constants, licence check and calculations shared by the DRM method: which settings
 * changes make old results stale, how many tests a transformer needs, how pre- and post-trigger
 * recording times are picked, how sample times are derived, and what transition resistance to
 * suggest. All members are stateless and work only on their arguments, so they can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement
{
    internal static class DrmHelpers
    {
        public const MeasurementKind DynamicResistanceMeasurementKind = MeasurementKind.DynamicResistanceMeasurement;
        public const string Shortname = "DRM";
        public const string AbbreviateResultsName = "drm";
        public static readonly LicenseOption License = LicenseOption.DynamicResistanceMeasurement;

        public static bool CheckLicense(ICollection<LicenseOption> validOptions)
        {
            // Both the DRM option and the general Firmware option must be present, so an empty
            // collection gives false.
            return validOptions.Contains(License)
                    && validOptions.Contains(LicenseOption.Firmware);
        }

        public static bool DoesNewSettingsInvalidateResults(DrmMethodSettings oldSettings, DrmMethodSettings newSettings)
        {
            // Any difference in these settings makes stored results stale; floating-point values
            // go through NumberHelpers.AreValuesEquals rather than ==, and settings not listed
            // here, such as RecoveryTime, can change without invalidating results.
            return oldSettings.UseXSideTapChanger != newSettings.UseXSideTapChanger
                   || oldSettings.UsePhaseNeutralConnection != newSettings.UsePhaseNeutralConnection
                   || !NumberHelpers.AreValuesEquals(oldSettings.TestCurrent, newSettings.TestCurrent)
                   || oldSettings.DynamicAutoShortcircuit != newSettings.DynamicAutoShortcircuit
                   || !NumberHelpers.AreValuesEquals(oldSettings.DynamicPostTriggerTime, newSettings.DynamicPostTriggerTime)
                   || oldSettings.TcMeasureMotorCurrent != newSettings.TcMeasureMotorCurrent
                   || !NumberHelpers.AreValuesEquals(oldSettings.TcFrequency, newSettings.TcFrequency)
                   || !NumberHelpers.AreValuesEquals(oldSettings.TcCurrentRange, newSettings.TcCurrentRange);
        }

        public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo, bool useHSide)
        {
            // Counts two tests per step between adjacent taps for each phase: 17 taps on three
            // phases give (17 - 1) * 2 * 3 = 96.
            return ((useHSide ? transformerMethodInfo.HSideTapCount : transformerMethodInfo.XSideTapCount) - 1) * 2 * transformerMethodInfo.PhaseCount;
        }

        public static int GetCompletedTestCount(DrmResultsModel result)
        {
            // Each entry in Results counts as one completed test.
            return result.Results.Count;
        }

        public static DateTimeOffset? GetLastResultTimestamp(DrmResultsModel result)
        {
            return result.Results.Max(x => x.Value.Timestamp);
        }

        public static Transformer.ePPPN GetConnection(bool forHSide, bool forPhaseNeutral, IEnumerable<Transformer.ePPPN> possibleConnections)
        {
            // Phase-phase is the default, and it is also the fallback when phase-neutral is
            // requested but no possible connection has PN on the chosen side.
            Transformer.ePPPN connection = Transformer.ePPPN.PPPP;
            if (forPhaseNeutral)
            {
                connection = possibleConnections.FirstOrDefault(
                    x =>
                    {
                        var (hSide, xSide) = ConnectionHelpers.SplitConnection(x);
                        // Only the half of the combined connection that belongs to the requested
                        // side is compared.
                        return (forHSide ? hSide : xSide) == "PN";
                    },
                    connection);
            }

            return connection;
        }

        public static (float Pretime, float Posttime) GetSlowPrePostTime(DrmMethodSettings settings)
        {
            if (settings.TcMeasureMotorCurrent)
            {
                // With motor current measured, the pre-time is fixed at 0.5 and the post-time is
                // RecoveryTime but never below 0.5, e.g. RecoveryTime 0.2 gives (0.5, 0.5).
                return (0.5f, Math.Max((float)settings.RecoveryTime, 0.5f));
            }

            var preTime = 2.25f;
            // Without motor current the window totals 3: 2.25 before the trigger and 0.75 after
            // it.
            var postTime = (3f - preTime);
            return (preTime, postTime);
        }

        public static (float Pretime, float Posttime) GetFastPrePostTime(DrmMethodSettings settings)
        {
            // The pre-time is a tenth of the post-trigger time rounded to two decimals, e.g. 0.5
            // gives (0.05, 0.5).
            var preTime = (float)Math.Round(settings.DynamicPostTriggerTime / 10d, 2);
            var postTime = (float)settings.DynamicPostTriggerTime;

            return (preTime, postTime);
        }

        /// <summary>
        /// Rounding to six decimals strips the binary error that builds up when times are summed
        /// from a start and a step.
        /// </summary>
        public static float RoundDrmDataTime(this float time)
        {
            return (float)Math.Round(time, 6);
        }

        public static float RoundDrmDataTime(double time)
        {
            return (float)Math.Round(time, 6);
        }

        public static float GetDrmDataValueTime(this DrmData data, int index)
        {
            // For example, start 0.1, step 0.0001 and index 3 give 0.1003 rather than a value with
            // a trailing float error.
            return RoundDrmDataTime(data.StartTime + (index * data.TimeStep));
        }

        public static mAtosNameplateDRM GetNameplate(MeasurementInfo measurementInfo)
        {
            // Non-transformer test objects are rejected with ArgumentException before any
            // nameplate data is read.
            var transformerMethodInfo = measurementInfo.TestObjectMethodInfo as TransformerMethodInfo ?? throw new ArgumentException("Invalid measurement info, only transformer.");
            var nameplate = WindingResistanceHelpers.GetNameplate(measurementInfo);
            // The DRM nameplate receives the reciprocal of Fak_TR_to_VR together with the
            // winding-resistance nameplate.
            var vCorFactorH = 1 / transformerMethodInfo.TrafoCombination.Fak_TR_to_VR;

            return new mAtosNameplateDRM(vCorFactorH, nameplate);
        }

        /// <summary>
        /// Compute the optimal transition resistance from the H-side tap voltages and the rated power.
        /// </summary>
        /// <param name="transformerMethodInfo">Transformer info for a specific rated power and tap side.</param>
        public static double GetOptimalTransitionResistance(TransformerMethodInfo transformerMethodInfo)
        {
            var tapCount = transformerMethodInfo.HSideTapCount;
            // Integer division picks the middle tap as the reference: 17 taps give index 8, with
            // indices 0 and 16 as the ends.
            var vNpowerRated = transformerMethodInfo.GetHSideTap(tapCount / 2).RatedVoltage;
            var vMinPower = transformerMethodInfo.GetHSideTap(index: 0).RatedVoltage;
            var vMaxPower = transformerMethodInfo.GetHSideTap(tapCount - 1).RatedVoltage;
            var sNom = transformerMethodInfo.Transformer.MaxRatedPower;

            // A missing tap voltage or rated power falls back to the default of 5.
            if (vNpowerRated == null || vMinPower == null || vMaxPower == null || sNom == null)
            {
                return 5;
            }

            var Zbase = WindingResistanceHelpers.CalculateZbase(vNpowerRated, sNom);
            // Takes the voltage span per tap step relative to the middle-tap voltage and scales it
            // by Zbase: with 17 taps, 99 and 121 at the ends and 110 in the middle, 22 / (110 *
            // 16) = 0.0125, which is then multiplied by Zbase.
            var optimalR = (Math.Abs(vMaxPower.Value - vMinPower.Value) / (vNpowerRated.Value * (tapCount - 1))) * Zbase;

            // NaN arises, for example, with a single tap, where the span and the divisor are both
            // zero, and the default of 5 is then returned.
            if (!double.IsNaN(optimalR))
            {
                return optimalR;
            }

            // Default value
            return 5;
        }
    }
}
