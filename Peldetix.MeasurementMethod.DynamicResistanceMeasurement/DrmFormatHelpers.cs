/*
 * Holds shared formatter instances for DRM values and turns the connection and tap-changer
 * frequency settings into display text.
 */
using Peldetix.Device.Driver.DrabeDex.Format;
using static Peldetix.Device.Driver.DrabeDex.Format.FormatDRM;
using static Peldetix.Device.Driver.DrabeDex.Format.FormatGeneric;
using static Peldetix.Device.Driver.DrabeDex.Format.FormatWR;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement;

internal static class DrmFormatHelpers
{
    /// <summary>
    /// This field and FormatMotorInrushCurrent both take the winding-resistance test-current
    /// formatter, so test and inrush currents are formatted alike.
    /// </summary>
    public static readonly WR_I FormatDrmITest = WindingResistanceHelpers.FormatterITest;
    public static readonly DRM_I12Time FormatFastTimeMs = new DRM_I12Time();
    public static readonly DRM_P1 FormatDrmCurrentDrop = new DRM_P1();
    public static readonly DRM_Slope FormatDrmSlope = new DRM_Slope();
    public static readonly DRM_SlopeP1 FormatDrmSlopePercentage = new DRM_SlopeP1();
    public static readonly DRM_ImTime FormatSlowTime = new DRM_ImTime();
    public static readonly RelTime FormatStairsTime = new RelTime();
    public static readonly WR_I FormatMotorInrushCurrent = WindingResistanceHelpers.FormatterITest;
    public static readonly DRM_ImAcyc FormatMotorAcycle = new DRM_ImAcyc();
    public static readonly DRM_ImAsec FormatMotorAsec = new DRM_ImAsec();

    public static string ConnectionToString(this bool usePhaseNeutralConnection)
    {
        return usePhaseNeutralConnection ? "Phase-Neutral" : "Phase-Phase";
    }

    public static string TcFrequencyToString(this double tcFrequency)
    {
        // Only exactly 0, 50 and 60 get named labels; any other value, e.g. 400, becomes "400Hz"
        // with no AC or DC prefix.
        return tcFrequency switch
        {
            0 => "DC",
            50 => "AC 50Hz",
            60 => "AC 60Hz",
            _ => $"{tcFrequency}Hz",
        };
    }
}
