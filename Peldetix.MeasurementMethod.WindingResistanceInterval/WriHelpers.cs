/*
 * Kind, short name, licence rule, counting and the interval timing of the winding resistance
 * interval test.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval;

internal static class WriHelpers
{
    public const MeasurementKind WrIntervalKind = MeasurementKind.WrInterval;

    public const string Shortname = "WRI";

    public const string AbbreviateResultsName = "wri";

    /// <summary>
    /// The averaging window of one reading is capped at 60 s.
    /// </summary>
    public const int MaximumAverageSeconds = 60;

    public static bool CheckLicense(ICollection<LicenseOption> validOptions)
    {
        return validOptions.Contains(LicenseOption.Firmware);
    }

    public static int CalculateTestCount(WriMethodSettings settings) => settings.MeasurementCount;

    /// <summary>
    /// The stored connection alternative, or the transformer's first one when the name is unknown
    /// or not one of its alternatives.
    /// </summary>
    public static Transformer.ePPPN GetConnection(WriMethodSettings settings, TransformerMethodInfo transformerMethodInfo)
    {
        var alternatives = transformerMethodInfo.ConnectionAlternatives;
        var connection = ConnectionHelpers.GetConnection(settings.Connection, Transformer.ePPPN.unkn);
        return alternatives.Contains(connection) ? connection : alternatives.FirstOrDefault();
    }

    /// <summary>
    /// One reading every MeasurementInterval seconds, MeasurementCount times; each reading averages
    /// over the interval but at most 60 s. Example: 10 x 300 s gives 300000 ms per interval and
    /// 60000 ms averaging, 30 x 10 s gives 10000 ms for both.
    /// </summary>
    public static WRMeasureIntervall CreateMeasureTime(WriMethodSettings settings)
    {
        int interval = Math.Max(1, settings.MeasurementInterval);
        return new WRMeasureIntervall(
            $"I {settings.MeasurementCount,3} x {interval,3} s",
            interval * 1000,
            Math.Max(1, settings.MeasurementCount),
            Math.Min(MaximumAverageSeconds, interval) * 1000);
    }

    public static bool DoesNewSettingsInvalidateResults(WriMethodSettings oldSettings, WriMethodSettings newSettings)
    {
        return oldSettings.Connection != newSettings.Connection
               || oldSettings.Phase != newSettings.Phase
               || oldSettings.MeasurementInterval != newSettings.MeasurementInterval
               || TemperatureHelpers.AreTemperatureSettingsDifferent(oldSettings.TemperatureSettings, newSettings.TemperatureSettings);
    }

    /// <summary>
    /// Both sides of a two-sided connection are charged together; a one-sided connection only
    /// charges and measures its own side.
    /// </summary>
    public static mAtosMeasMode GetMeasurementMode(Transformer.ePPPN connection)
    {
        bool hSide = ConnectionHelpers.GetSideConnection(connection, true) != ConnectionHelpers.NoSideConnection;
        bool xSide = ConnectionHelpers.GetSideConnection(connection, false) != ConnectionHelpers.NoSideConnection;
        return hSide && xSide ? mAtosMeasMode.HLhl : hSide ? mAtosMeasMode.H_h_ : mAtosMeasMode._L_l;
    }

    /// <summary>
    /// A side's resistance is only taken when the measuring mode marks it valid; the elapsed time is
    /// the time since the run started.
    /// </summary>
    public static WriMeasurementResultDto CreateResult(GotResultWR wrResult)
    {
        var measMode = wrResult.MeasParameter?.MeasMode;
        var result = new WriMeasurementResultDto
        {
            Timestamp = DateTimeOffset.Now,
            ElapsedSeconds = wrResult.RelTime_s,
            Temperatures = wrResult.TempsMeasured.ToArray(),
            CalculatedTemperature = wrResult.Tempcalc
        };

        if (measMode?.WR_R1valid == true)
        {
            result.HSideResistance = wrResult.CHR_1.R;
            result.HSideITest = wrResult.CHR_1.I;
        }

        if (measMode?.WR_R2valid == true)
        {
            result.XSideResistance = wrResult.CHR_2.R;
            result.XSideITest = wrResult.CHR_2.I;
        }

        return result;
    }
}
