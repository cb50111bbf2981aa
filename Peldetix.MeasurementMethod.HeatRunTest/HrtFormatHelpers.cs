/*
 * Turns heat-run analysis codes and oil temperature models into display text, and keeps shared
 * value formatters for heat-run output. The settings overload builds on the enum overload and
 * appends the temperatures that each model uses. Probe lists come from
 * HrtHelpers.GetOilTemperatureSettings.
 */
using System;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.HeatRunTest
{
    internal static class HrtFormatHelpers
    {
        /// <summary>
        /// Each code maps to a fixed message; null or any unlisted code gives an empty string. The
        /// 20% text matches the (Count - 1) / 5 limit applied in HrtAnalyzer.
        /// </summary>
        public static string FormatAnalysisResultCode(this AnalysisResultCode? resultCode) => resultCode switch
        {
            AnalysisResultCode.NotAnalysed => "Analysis is pending.",
            AnalysisResultCode.Success => "Analysis successful.",
            AnalysisResultCode.NoSolutionfound => "No solution found.",
            AnalysisResultCode.NoOilTemperatureModel => "No oil temperature model selected.",
            AnalysisResultCode.TooManyDataPointSkipped => "Not more than 20% of data points can be skipped.",
            AnalysisResultCode.NotEnoughDataPoints => "Not enough data points for analysis.",
            AnalysisResultCode.AnalysisError => "Unable to analyze results.",
            _ => string.Empty,
        };

        /// <summary>
        /// All temperature strings are formatted up front, but only those the chosen model uses
        /// appear. For example, Linear yields "Linear, θt=0: &lt;start&gt;, θt=end: &lt;end&gt;",
        /// and TemperatureProbe yields "Temp. probes: " followed by the enabled probes joined by "
        /// / ".
        /// </summary>
        public static string FormatOilTemperatureModel(HrtAnalysisSettings settings)
        {
            var oilTemperatureModel = FormatOilTemperatureModel(settings.OilTemperatureModel);
            var oilStartTemperature = FormatTemperature(settings.OilStartTemperature);
            var oilEndTemperature = FormatTemperature(settings.OilEndTemperature);
            var oilEcmTemperature = FormatTemperature(settings.OilEcmTemperature);
            var temperatureProbes = TemperatureHelpers.FormatEnabledTemperatureProbes(HrtHelpers.GetOilTemperatureSettings(settings), " / ");
            return settings.OilTemperatureModel switch
            {
                OilTemperatureModel.None => oilTemperatureModel,
                OilTemperatureModel.Constant => oilTemperatureModel + $", {TextAttributes.OilTemperature}: {oilStartTemperature}",
                OilTemperatureModel.Linear => oilTemperatureModel + $", {TextAttributes.InitialOilTemperature}: {oilStartTemperature}, {TextAttributes.FinalOilTemperature}: {oilEndTemperature}",
                OilTemperatureModel.Exponential => oilTemperatureModel + $", {TextAttributes.InitialOilTemperature}: {oilStartTemperature}, {TextAttributes.FinalOilTemperature}: {oilEndTemperature}, {TextAttributes.EcmOilTemperature}: {oilEcmTemperature}",
                OilTemperatureModel.TemperatureProbe => oilTemperatureModel + $": {temperatureProbes}",
                _ => oilTemperatureModel,
            };
        }

        /// <summary>
        /// Enum values outside the listed ones give "Unknown" instead of throwing.
        /// </summary>
        public static string FormatOilTemperatureModel(this OilTemperatureModel oilTemperatureModel) => oilTemperatureModel switch
        {
            OilTemperatureModel.None => TextAttributes.None,
            OilTemperatureModel.Constant => TextAttributes.Constant,
            OilTemperatureModel.Linear => TextAttributes.Linear,
            OilTemperatureModel.Exponential => TextAttributes.Exponential,
            OilTemperatureModel.TemperatureProbe => TextAttributes.TemperatureProbe,
            _ => TextAttributes.Unknown,
        };

        /// <summary>
        /// Static formatter instances taken from the winding-resistance helpers and
        /// DrabeDexFormatter; every caller shares the same objects.
        /// </summary>
        public static FormatWR.WR_I FormatterITest = WindingResistanceHelpers.FormatterITest;
        public static FormatWR.WR_Rdc FormatterResistance = WindingResistanceHelpers.FormatterResistance;
        public static FormatWR.WR_Rdc FormatterResistanceShort = WindingResistanceHelpers.FormatterResistanceShort;
        public static FormatHRT.HRT_Tw FormatterWindingThermalTime = DrabeDexFormatter.Fmt_HRT_Tw;
        public static FormatGeneric.RelTime_hmmss FormatterRelativeTime = new FormatGeneric.RelTime_hmmss();
        public static Formater2 FormatterTemperature = DrabeDexFormatter.Fmt_Temp;

        /// <summary>
        /// Trim drops surrounding whitespace, so the value sits directly after the colon in the
        /// comma-separated model text.
        /// </summary>
        internal static string FormatTemperature(double? temperature) => FormatHelpers.FormatTemperatureWithUnit(temperature).Trim();

        /// <summary>
        /// Elapsed time as h:mm:ss; withUnit appends the unit.
        /// </summary>
        internal static string FormatElapsedSeconds(this double elapsedSeconds, bool withUnit) =>
            FormatterRelativeTime.Format(elapsedSeconds, withUnit ? "vu" : "v").Trim();

        /// <summary>
        /// Labels assembled into the model text; the θ labels name the oil start, end and ecm
        /// temperatures that come from the analysis settings.
        /// </summary>
        private sealed class TextAttributes
        {
            public const string None = "None";
            public const string Constant = "Constant";
            public const string Linear = "Linear";
            public const string Exponential = "Exponential";
            public const string TemperatureProbe = "Temp. probes";
            public const string Unknown = "Unknown";
            public const string OilTemperature = "θoil";
            public const string InitialOilTemperature = "θt=0";
            public const string FinalOilTemperature = "θt=end";
            public const string EcmOilTemperature = "θecm";
        }
    }
}
