/*
 * Kind, short name, licence rule and result counting of the FRSL test, and the conversion of an
 * impedance sweep result of the instrument into a stored result.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;

internal static class FrslHelpers
{
   public const MeasurementKind FrslKind = MeasurementKind.FRSL;

   public const string Shortname = "FRSL";

   public const string AbbreviateResultsName = "frsl";

   public static bool CheckLicense(ICollection<LicenseOption> validOptions)
   {
      return validOptions.Contains(LicenseOption.FrequencyResponseOfStrayLosses);
   }

   /// <summary>
   /// One test per phase and test frequency.
   /// </summary>
   public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo, FrslMethodSettings settings)
   {
      return transformerMethodInfo.AvailablePhases.Length * settings.TestFrequencies.Length;
   }

   public static int GetCompletedTestCount(this FrslResultsModel results)
   {
      return results.RunResults.Values.SelectMany(x => x.Results.Values).Count(x => x.Timestamp != null);
   }

   public static DateTimeOffset? GetLastResultTimestamp(this FrslResultsModel results)
   {
      return results.RunResults.Values.SelectMany(x => x.Results.Values).Max(x => x.Timestamp);
   }

   /// <summary>
   /// Other test frequencies or other temperature probes make the stored results incomparable.
   /// </summary>
   public static bool DoesNewSettingsInvalidateResults(FrslMethodSettings oldSettings, FrslMethodSettings newSettings)
   {
      return !oldSettings.TestFrequencies.SequenceEqual(newSettings.TestFrequencies)
             || TemperatureHelpers.AreTemperatureSettingsDifferent(oldSettings.TemperatureSettings, newSettings.TemperatureSettings);
   }

   /// <summary>
   /// The test frequency nearest to the frequency the instrument measured at.
   /// </summary>
   public static double GetTestFrequency(IEnumerable<double> testFrequencies, double measuredFrequency)
   {
      return testFrequencies.OrderBy(x => Math.Abs(x - measuredFrequency)).DefaultIfEmpty(measuredFrequency).First();
   }

   /// <summary>
   /// Fills a result from the impedance Z = R + jX the instrument measured at frequency f; the
   /// leakage inductance is L = X / (2πf).
   /// </summary>
   public static T FillResult<T>(T result, GotResultTR trResult, double testFrequency) where T : FrslResult
   {
      double frequency = double.IsNaN(trResult.Freq) || trResult.Freq <= 0 ? testFrequency : trResult.Freq;

      result.Timestamp = DateTimeOffset.Now;
      result.TestFrequency = testFrequency;
      result.Frequency = frequency;
      result.TestVoltage = trResult.MeasParameter?.TRTestVolt?.Utest_V;
      result.Voltage = trResult.U1.Magnitude;
      result.ITest = trResult.I1.Magnitude;
      result.Impedance = trResult.Z1.Magnitude;
      result.AcResistance = trResult.Z1.Real;
      result.LeakageReactance = trResult.Z1.Imaginary;
      result.LeakageInductance = trResult.Z1.Imaginary / (2.0 * Math.PI * frequency);
      result.Temperatures = trResult.TempsMeasured.ToArray();
      result.AverageTemperature = trResult.Tempcalc;
      return result;
   }
}
