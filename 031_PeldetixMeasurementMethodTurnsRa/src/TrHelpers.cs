/*
 * Kind, names and licence check of the turns-ratio test, and the counts and latest timestamp read
 * from its stored results. The ratio calculations (rated ratio, error, pass or fail, test count)
 * are those of the turns-ratio PST test and are taken from TrpsHelpers.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.TurnsRatio.DbModels;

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

    public static int GetCompletedTestCount(TrResultsModel result)
        {
        return result.Results.Count;
        }

    public static DateTimeOffset? GetLastResultTimestamp(TrResultsModel result)
        {
        return result.Results.Values.Max(x => x.Timestamp);
        }
    }
