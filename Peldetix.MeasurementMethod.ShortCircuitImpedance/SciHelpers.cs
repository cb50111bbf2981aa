/*
 * Kind, short name, licence rule and result counting of the short-circuit impedance test, and the
 * conversion of an impedance result of the instrument into a stored result. The relative
 * impedance is the measured one over the base impedance U² / S of the rated voltage and power.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance;

internal static class SciHelpers
{
    public const MeasurementKind SciKind = MeasurementKind.SciShortCircuitImpedance;
    public const string Shortname = "SCI";
    public const string AbbreviateResultsName = "sci";

    public static bool CheckLicense(ICollection<LicenseOption> validOptions)
    {
        return validOptions.Contains(LicenseOption.ShortCircuitImpedance);
    }

    /// <summary>
    /// One test per phase and tap combination.
    /// </summary>
    public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo)
    {
        return transformerMethodInfo.HSideTapCount * transformerMethodInfo.XSideTapCount * transformerMethodInfo.PhaseCount;
    }

    public static int GetCompletedTestCount(SciResultsModel results)
    {
        return results.Results.Count;
    }

    public static DateTimeOffset? GetLastResultTimestamp(SciResultsModel results)
    {
        return results.Results.Values.Max(x => x.Timestamp);
    }

    /// <summary>
    /// Another test voltage or frequency makes the stored impedances incomparable.
    /// </summary>
    public static bool DoesNewSettingsInvalidateResults(SciMethodSettings oldSettings, SciMethodSettings newSettings)
    {
        return !oldSettings.TestVoltage.AreValuesEquals(newSettings.TestVoltage)
               || !oldSettings.TestFrequency.AreValuesEquals(newSettings.TestFrequency);
    }

    /// <summary>
    /// Fills a result from the impedance Z = R + jX measured at frequency f; the leakage inductance
    /// is L = X / (2πf). Without a measured frequency the test frequency is used.
    /// </summary>
    public static T FillResult<T>(T result, GotResultTR trResult, double testFrequency) where T : SciResult
    {
        double frequency = double.IsNaN(trResult.Freq) || trResult.Freq <= 0 ? testFrequency : trResult.Freq;

        result.Timestamp = DateTimeOffset.Now;
        result.TestVoltage = trResult.MeasParameter?.TRTestVolt?.Utest_V;
        result.Frequency = frequency;
        result.Voltage = trResult.U1.Magnitude;
        result.ITest = trResult.I1.Magnitude;
        result.Impedance = trResult.Z1.Magnitude;
        result.AcResistance = trResult.Z1.Real;
        result.LeakageReactance = trResult.Z1.Imaginary;
        result.LeakageInductance = trResult.Z1.Imaginary / (2.0 * Math.PI * frequency);
        return result;
    }

    /// <summary>
    /// Measured impedance relative to the base impedance of the rated voltage (V) and power (kVA):
    /// 6 Ω at 10 kV and 1000 kVA (base 100 Ω) gives 0.06. Null when a value is missing.
    /// </summary>
    public static double? GetRelativeImpedance(double? impedance, double? ratedVoltage, double? ratedPower)
    {
        if (impedance is null || double.IsNaN(impedance.Value))
        {
            return null;
        }

        double zBase = WindingResistanceHelpers.CalculateZbase(ratedVoltage, ratedPower);
        if (double.IsNaN(zBase) || zBase <= 0)
        {
            return null;
        }

        return impedance.Value / zBase;
    }
}
