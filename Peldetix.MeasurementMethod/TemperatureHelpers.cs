/*
 * Helpers for temperature probe settings: a NaN-filled reading array, detection of changed
 * settings, and conversion of the enabled probes into a WRTempCalc or display text.
 * ListTemperatureProbes is the single source of probe order for GetTempCalc.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod;

public class TemperatureHelpers
{
    /// <summary>
    /// Six matches the five probe flags plus the external temperature used below; it also sizes the
    /// probe list.
    /// </summary>
    public const int DefaultTemperaturesCount = 6;
    
    /// <summary>
    /// NaN marks a slot with no reading, and each call returns a new array.
    /// </summary>
    public static double[] GetEmptyTemperaturesArray()
    {
        return Enumerable.Repeat(double.NaN, DefaultTemperaturesCount).ToArray();
    }

    /// <summary>
    /// Any change to an enable flag counts as a difference. The external temperature value is
    /// compared only when the new settings enable it and checkExternalTemperature is true.
    /// </summary>
    public static bool AreTemperatureSettingsDifferent(TemperatureSettings oldSettings, TemperatureSettings newSettings, bool checkExternalTemperature = true)
    {
        return oldSettings.EnableT1Probe != newSettings.EnableT1Probe ||
               oldSettings.EnableT2Probe != newSettings.EnableT2Probe ||
               oldSettings.EnableT3Probe != newSettings.EnableT3Probe ||
               oldSettings.EnableT4Probe != newSettings.EnableT4Probe ||
               oldSettings.EnableT5Probe != newSettings.EnableT5Probe ||
               oldSettings.EnableTExternal != newSettings.EnableTExternal ||
               (newSettings.EnableTExternal && checkExternalTemperature &&
                !NumberHelpers.AreValuesEquals(oldSettings.ExternalTemperature, newSettings.ExternalTemperature));
    }

    /// <summary>
    /// For example, with T1 and T3 enabled and an external value of 20, the probes are E, 1, 3.
    /// That gives the texts "Te,T1,T3" and "E13", and TempE becomes 20. When no probe is listed,
    /// WRTemp_None is returned.
    /// </summary>
    public static WRTempCalc GetTempCalc(TemperatureSettings settings)
    {
        var probes = ListTemperatureProbes(settings);
        if (probes.Count == 0)
        {
            return WRTempCalc.WRTemp_None;
        }

        var probesText = string.Concat(probes);
        var tempCalc = new WRTempCalc(string.Join(',', probes.Select(p => "T" + p.ToLower())), probesText);
        if (settings.EnableTExternal && settings.ExternalTemperature != null)
        {
            tempCalc.TempE = settings.ExternalTemperature.Value;
        }

        return tempCalc;
    }

    /// <summary>
    /// The order is fixed: E first, but only when it is enabled and has a value, then 1 to 5.
    /// </summary>
    public static List<string> ListTemperatureProbes(TemperatureSettings settings)
    {
        var result = new List<string>(DefaultTemperaturesCount);
        if (settings.EnableTExternal && settings.ExternalTemperature != null)
        {
            result.Add("E");
        }

        if (settings.EnableT1Probe)
        {
            result.Add("1");
        }

        if (settings.EnableT2Probe)
        {
            result.Add("2");
        }

        if (settings.EnableT3Probe)
        {
            result.Add("3");
        }

        if (settings.EnableT4Probe)
        {
            result.Add("4");
        }

        if (settings.EnableT5Probe)
        {
            result.Add("5");
        }

        return result;
    }

    /// <summary>
    /// Unlike ListTemperatureProbes, TExt comes last and is listed even without a value. For
    /// example, T2 plus external gives "T2 / TExt"; with nothing enabled the result is an empty
    /// string.
    /// </summary>
    public static string FormatEnabledTemperatureProbes(TemperatureSettings temperatureSettings, string separator = " / ")
    {
        var result = new List<string>();
        if (temperatureSettings.EnableT1Probe)
        {
            result.Add("T1");
        }
        if (temperatureSettings.EnableT2Probe)
        {
            result.Add("T2");
        }
        if (temperatureSettings.EnableT3Probe)
        {
            result.Add("T3");
        }
        if (temperatureSettings.EnableT4Probe)
        {
            result.Add("T4");
        }
        if (temperatureSettings.EnableT5Probe)
        {
            result.Add("T5");
        }
        if (temperatureSettings.EnableTExternal)
        {
            result.Add("TExt");
        }

        return string.Join(separator, result);
    }
}
