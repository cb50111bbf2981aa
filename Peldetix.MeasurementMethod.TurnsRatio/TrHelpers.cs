/*
 * Kind, names and licence check of the turns-ratio test. The ratio calculations (rated ratio,
 * error, pass or fail, test count) and the counts and latest timestamp read from stored results
 * are those of the turns-ratio PST test and are taken from TrpsHelpers.
 */
using Peldetix.Measurement.DbModels;

namespace Peldetix.MeasurementMethod.TurnsRatio;

internal static class TrHelpers
    {
    public const MeasurementKind TrRatioKind = MeasurementKind.TrRatio;
    public const string Shortname = "TR";
    public const string AbbreviateResultsName = "tr";

    public static bool CheckLicense(ICollection<LicenseOption> validOptions)
        {
        return validOptions.Contains(LicenseOption.TurnsRatio);
        }
    }
