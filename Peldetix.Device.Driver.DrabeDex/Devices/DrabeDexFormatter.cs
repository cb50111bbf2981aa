using Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.DrabeDex.Format;
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Shared display formatters, held as static instances. Switching between units or resolution
    /// changes the output for every caller.
    /// </summary>
    public static class DrabeDexFormatter
    {
        /// <summary> True to format temperature in °F else in °C </summary>
        public static bool DoFormatTemperatureAsFahrenheit { get; set; } = false;

        /// <summary> Formatter for C values </summary>
        public static FormatGeneric.Temp Fmt_TempC { get; } = new();

        /// <summary> Formatter for F values </summary>
        public static FormatGeneric.TempF Fmt_TempF { get; } = new();

        /// <summary> Formatter for quality values </summary>
        public static FormatGeneric.MeasQ Fmt_Qual { get; } = new();

        /// <summary> Formatter for relative time values </summary>
        public static FormatGeneric.RelTime Fmt_RelTime { get; } = new();

        /// <summary> More resolution for TR </summary>
        public static bool MoreResolution
        { get => Format.FormatBase.UseGloballyMoreResolution; set => Format.FormatBase.UseGloballyMoreResolution = value; }

        /// <summary> Formatter for TR ratio </summary>
        public static FormatTR.TR_Ratio Fmt_TRatio { get; } = new(FormatTR.TR_Ratio.Reso.D5);

        public static FormatTR.TR_diff Fmt_TRdev { get; } = new();

        /// <summary> Formatter for TR ratio AV,BV,CV </summary>
        public static FormatTR.TR_Ratio Fmt_TRatioFull { get; } = new(FormatTR.TR_Ratio.Reso.D6_F);

        /// <summary> Formatter for excitation amps </summary>
        public static FormatTR.TR_I Fmt_TR_Itest { get; } = new(FormatTR.TR_I.Reso.Itest);

        /// <summary> Formatter for excitation amps </summary>
        public static FormatTR.TR_I Fmt_TR_Imp_I { get; } = new(FormatTR.TR_I.Reso.Imp_I1);

        /// <summary> Formatter for frequency values </summary>
        public static FormatTR.TR_Freq Fmt_Freq { get; } = new();

        /// <summary> Return an angle ±180° </summary>
        public static FormatTR.TR_Angle Fmt_Angle { get; } = new(FormatTR.TR_Angle.Reso.F2);
        
        /// <summary> Return an voltage value </summary>
        public static FormatTR.TR_U Fmt_TR_U12 { get; } = new(FormatTR.TR_U.Reso.D6);
        
        /// <summary> Return an voltage value </summary>
        public static FormatTR.TR_U Fmt_TR_URange { get; } = new(FormatTR.TR_U.Reso.Urange);

        /// <summary> Return an coil res value </summary>
        public static FormatTR.TR_RLC Fmt_TR_R { get; } = new(FormatTR.TR_RLC.Reso.R);
        
        /// <summary> Return an coil res value </summary>
        public static FormatTR.TR_RLC Fmt_TR_R4 { get; } = new(FormatTR.TR_RLC.Reso.R4);
        
        /// <summary> Return an coil res value for capacance </summary>
        public static FormatTR.TR_RLC Fmt_TR_L { get; } = new(FormatTR.TR_RLC.Reso.L);

        /// <summary> Return an coil res value for capacance </summary>
        public static FormatTR.TR_RLC Fmt_TR_C { get; } = new(FormatTR.TR_RLC.Reso.C);

        public static FormatMB.MB_P1 Fmt_MB_P1 { get; } = new();

        /// <summary> MB formatter of voltage </summary>
        public static FormatMB.MB_Volt Fmt_MB_Volt { get; } = new();

        public static FormatWR.WR_U Fmt_WR_Volt { get; } = new(FormatWR.WR_U.Reso.D5);
        public static FormatWR.WR_I Fmt_WR_Amp { get; } = new(FormatWR.WR_I.Reso.D5);
        public static FormatWR.WR_I Fmt_WR_ITest { get; } = new(FormatWR.WR_I.Reso.Itest);

        public static FormatWR.WR_Rdc Fmt_WR_Wid_D4 { get; } = new(FormatWR.WR_Rdc.Reso.D4);
        public static FormatWR.WR_Rdc Fmt_WR_Wid_D5 { get; } = new(FormatWR.WR_Rdc.Reso.D5);
        public static FormatWR.WR_Rdc Fmt_WR_Wid_D5minreso { get; } = new(FormatWR.WR_Rdc.Reso.D5minreso);
        public static FormatWR.WR_Rdc Fmt_WR_Wid_D6 { get; } = new(FormatWR.WR_Rdc.Reso.D6);
        public static FormatWR.WR_Rdc Fmt_WR_Wid_D6minreso { get; } = new(FormatWR.WR_Rdc.Reso.D6minreso);
        public static FormatWR.WR_Dev Fmt_WR_Dev { get; } = new();

        /// <summary> Time winding formatter </summary>
        public static FormatHRT.HRT_Tw Fmt_HRT_Tw { get; } = new();

        /// <summary>
        /// Keep this unit in step with Fmt_Temp. Both read DoFormatTemperatureAsFahrenheit.
        /// </summary>
        public static string TemperatureUnit
        {
            get
            {
                if (!DoFormatTemperatureAsFahrenheit)
                    return "°C";
                else
                    return "°F";
            }
        }

        /// <summary>
        /// The formatter is picked on each read, so callers that cache it miss later unit changes.
        /// </summary>
        public static Format.Formater2 Fmt_Temp
        {
            get
            {
                if (!DoFormatTemperatureAsFahrenheit)
                    return Fmt_TempC;
                else
                    return Fmt_TempF;
            }
        }

        /// <summary> Max one decimal more if |V| < 10.0 </summary>
        public static double RoundNomVoltage(double voltage)
        {
            var v = Math.Abs(voltage);
            if (v < 10d)
                return Math.Round(voltage, 5);

            if (v < 100.0)
                return Math.Round(voltage, 4);

            if (v < 1000.0)
                return Math.Round(voltage, 3);

            return Math.Round(voltage, 2);
        }

        /// <summary> Returns true if inductive less than -10pF </summary>
        public static bool CalcIsInductive(double cx)
        { return cx < -10E-12; }
    }
}
