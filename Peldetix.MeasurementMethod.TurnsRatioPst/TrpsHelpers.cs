/*
 * Holds the pure calculations: the rated ratio from the transformer combination and rated
 * voltages, the relative error of a measured ratio, and pass or fail against a maximum error. It
 * also derives the test count, the completed count and the latest timestamp from stored results.
 * Missing or NaN inputs yield null rather than a number.
 */
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.TurnsRatioPst;

internal static class TrpsHelpers
    {
    public const MeasurementKind TurnsRatioPstKind = MeasurementKind.TurnsRatioPst;
    public const string Shortname = "TRPS";
    public const string AbbreviateResultsName = "trps";

    public static bool CheckLicense(ICollection<LicenseOption> validOptions)
        {
        return validOptions.Contains(LicenseOption.TurnsRatio);
        }

    public static double? GetRatedVoltageRatio(TrafoCombinations trafoCombination, VectorGroups vectorGroup, double? hSideRatedVoltage, double? xSideRatedVoltage)
        {
        // Both rated voltages are needed, so a null or NaN on either side gives no rated ratio.
        if ((hSideRatedVoltage is null) || (xSideRatedVoltage is null))
            {
            return null;
            }

        if (double.IsNaN(hSideRatedVoltage.Value) || double.IsNaN(xSideRatedVoltage.Value))
            {
            return null;
            }

        // The instrument's ratio is the turns ratio after the combination's factor, so the rated
        // ratio takes the vector group's voltage-to-turns factor too, as the graph's limits do.
        return General.Calc_Nominal_TR(trafoCombination, hSideRatedVoltage.Value, xSideRatedVoltage.Value, vectorGroup, 'A');
        }

    public static bool? GetTestPassed(double? error, double maxError)
        {
        if ((error is null) || double.IsNaN(error.Value) || double.IsNaN(maxError))
            {
            return null;
            }

        // The bound is inclusive: error -0.004 with maxError 0.005 passes and 0.006 fails. The
        // result is null when either value is missing or NaN.
        return Math.Abs(error.Value) <= maxError;
        }

    public static double? GetError(double? voltageRatio, double? ratedVoltageRatio)
        {
        if ((voltageRatio is null) || (ratedVoltageRatio is null))
            {
            return null;
            }

        if (double.IsNaN(voltageRatio.Value) || double.IsNaN(ratedVoltageRatio.Value))
            {
            return null;
            }

        // Relative deviation from the rated ratio: measured 1.02 against rated 1.00 gives 1.02 /
        // 1.00 - 1 = 0.02.
        return voltageRatio.Value / ratedVoltageRatio.Value - 1;
        }

    public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo)
        {
        // One test per phase and tap combination, so 33 H-side taps, 1 X-side tap and 3 phases
        // give 99 tests.
        return transformerMethodInfo.HSideTapCount * transformerMethodInfo.XSideTapCount * transformerMethodInfo.PhaseCount;
        }

    public static int GetCompletedTestCount(ITurnsRatioResultsModel result)
        {
        return result.Results.Count;
        }

    public static DateTimeOffset? GetLastResultTimestamp(ITurnsRatioResultsModel result)
        {
        return result.Results.Values.Max(x => x.Timestamp);
        }

    public static bool DoesNewSettingsInvalidateResults(TrpsMethodSettings oldSetttings, TrpsMethodSettings newSettings)
        {
        // Only a change in test voltage counts as making stored results stale; a change in
        // MaxError does not.
        return !oldSetttings.Voltage.AreValuesEquals(newSettings.Voltage);
        }
    }
