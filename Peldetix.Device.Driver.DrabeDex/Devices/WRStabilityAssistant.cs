/*
 * Describes when readings count as stable: either a maximum relative change within a time window,
 * or the time window alone when the relative change is NaN. It is built from numbers or parsed
 * from text such as "0.05%/10s", and GetOptimalFilter picks a low-pass filter from the window
 * length.
 */
using System;
using System.Globalization;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

/// <summary>
/// Zeitbasierte Stabilitätsbewertung
/// </summary>
public class WRStabilityAssistant : mATOSCommand
{
    public readonly double RelChange_rel;
    public readonly int TimeSpan_ms;

    public WRStabilityAssistant(double relChange, double timeSpan_s, string Caption)
    {
        // Truncates to whole milliseconds: 2.5 s gives 2500.
        TimeSpan_ms = (int)(timeSpan_s * 1000);
        RelChange_rel = relChange;

        Set(string.IsNullOrEmpty(Caption) ? $"{RelChange_rel:P}/{timeSpan_s}s" : Caption);
    }

    public WRStabilityAssistant(string Cmd)
        : base(Cmd)
    {
        // um oder %/Zeit   (##%/#s) or (#s)
        var pairs = Cmd.Replace(" ", "").Split('/');

        double Delta = 1;
        double Relative = double.NaN;

        // One part is read as seconds and two parts as change and seconds. Anything that fails to
        // parse keeps the defaults of 1 s and NaN, so "No" becomes a 1 s time-only criterion.
        switch (pairs.Length)
        {
            case 1: // time Only, 
                if (Double.TryParse(pairs[0].TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double t1))
                    Delta = t1;
                break;
            case 2: //Relative + Zeit
                // With a % sign the number is a percentage, without one it is a fraction: "0.05%"
                // and "0.0005" both give 0.0005.
                if (Double.TryParse(pairs[0].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double t2))
                    Relative = (t2 * (pairs[0].Contains("%") ? 0.01 : 1));
                if (Double.TryParse(pairs[1].TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double t3))
                    Delta = t3;
                break;
        }
        // Clamps the window to 1 to 60 s and the change to 0.0001 to 0.01; Math.Min and Math.Max
        // return NaN for NaN input, so a missing change stays NaN and TimeOnly is true.
        Delta = Math.Max(1, Math.Min(60, Delta));
        TimeSpan_ms = (int)(Delta * 1000);
        RelChange_rel = Math.Max(0.0001, Math.Min(Relative, 0.01));
    }

    public RYI_Responds ExecCommand() => RYI_Responds.cRYI_NoResult;

    public bool TimeOnly => double.IsNaN(RelChange_rel);

    /// <summary>
    /// Band limits belong to the next band: 5 s gives TP1 1Hz, 10 s gives TP1 0.4Hz and 20 s gives
    /// TP2 0.4Hz.
    /// </summary>
    public WRTPFilter GetOptimalFilter => TimeSpan_ms switch
    {
        < 10000 => WRTPFilter.TP1_1Hz0,
        < 20000 => WRTPFilter.TP1_0Hz4,
        _ => WRTPFilter.TP2_0Hz4,
    };

    public static WRStabilityAssistant WRQual_NoTest = new WRStabilityAssistant(double.NaN, 1, "No");
    public static WRStabilityAssistant WRQual_Normal = new WRStabilityAssistant(0.001, 5, "0.1%/5s");

    /// <summary>
    /// Texts in the format the string constructor parses.
    /// </summary>
    public static object[] WR_Stability_all =
    {
        "No",
        "0.1%/5s",
        "0.05%/5s",
        "0.05%/10s",
        "0.02%/10s",
        "0.01%/10s",
        "0.01%/30s"
    };
}

public class WRStabilityAssistantNoTest : WRStabilityAssistant
{
    public WRStabilityAssistantNoTest(double timeSpan_s) : base(double.NaN, timeSpan_s, $"{timeSpan_s:F0}s") { }
}
