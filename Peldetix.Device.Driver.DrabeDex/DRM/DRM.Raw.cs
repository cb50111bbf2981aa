/*
 * Value types for raw DRM data. DRM_TCTransition describes one tap-changer step as a zero-based
 * start tap, a direction and a phase label. It can be built from text, from tap-controller
 * settings or directly. NextTap walks the step back and forth between tap 0 and TapEnd, and the
 * text helpers print taps one-based. DRM_Tick counts samples at 10 kHz, and its arithmetic clamps
 * results to the non-negative int range. DRM_Filter supplies filter coefficients computed for that
 * same sampling rate.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DRM;

public struct DRM_TCTransition
{
    public int TapFrom;
    public DRM_TC_Dir Direction;
    public string Phase;
    public int TapEnd;
    /// <summary>
    /// Derived, not stored: one tap above TapFrom for Up, one below for Down, and TapFrom itself
    /// for None.
    /// </summary>
    public int TapTo
    {
        get
        {
            return Direction == DRM_TC_Dir.Up
                ? TapFrom + 1
                : Direction == DRM_TC_Dir.Down
                    ? TapFrom - 1
                    : TapFrom;
        }
    }
    /// <summary>
    /// Tests the zero-based tap, so TapFrom 0 counts as even even though it is printed as tap 1.
    /// </summary>
    public bool isEven => (TapFrom & 1) == 0;
    public DRM_TCTransition(int tapFrom, DRM_TC_Dir directionUp, string phase)
    {
        TapFrom = tapFrom;
        Direction = directionUp;
        Phase = phase;
        // A TapEnd of -1 means no end is known, and NextTap then does nothing.
        TapEnd = -1;
    }
    public DRM_TCTransition(int tapFrom, int tapEnd, DRM_TC_Dir directionUp, string phase)
    {
        TapFrom = tapFrom;
        Direction = directionUp;
        Phase = phase;
        TapEnd = tapEnd;
    }
    public DRM_TCTransition(string s, string phase)
    {
        Phase = phase;
        TapFrom = 0;
        Direction = DRM_TC_Dir.None;
        // Drops a leading "A:", "B:" or "C:". The phase label comes only from the phase argument.
        if (s.StartsWith("A:")) { s = s.Replace("A:", ""); }
        if (s.StartsWith("B:")) { s = s.Replace("B:", ""); }
        if (s.StartsWith("C:")) { s = s.Replace("C:", ""); }

        if (s.Contains("->"))
        {
            // For "3->4" the split yields "3", an empty string and "4", which is why index 2 holds
            // the target. One-based 3 becomes TapFrom 2, and target 4 minus one is 3, which is
            // above 2, so the direction is Up. Equal taps leave the direction None.
            string[] replacements = s.Split('-', '>');
            if (int.TryParse(replacements[0], out int from)) { TapFrom = from - 1; }
            if (int.TryParse(replacements[2], out int to))
            {
                if (TapFrom > to - 1) { Direction = DRM_TC_Dir.Down; }
                else if (TapFrom < to - 1) { Direction = DRM_TC_Dir.Up; }
            }
        }
        else if (s.EndsWith("-"))
        {
            TapFrom = 0;
            if (int.TryParse(s.TrimEnd('-', ' '), out int val)) { TapFrom = val - 1; }
            Direction = DRM_TC_Dir.Down;
        }
        else if (s.EndsWith("+"))
        {
            TapFrom = 0;
            if (int.TryParse(s.TrimEnd('+', ' '), out int val)) { TapFrom = val - 1; }
            Direction = DRM_TC_Dir.Up;
        }
        TapEnd = -1;
    }
    public DRM_TCTransition(DeviceControlDev.TapControllerParameter tcp, string phase)
    {
        // A null parameter gives direction None, tap 0 and TapEnd 0. A controller direction other
        // than Up or Dn throws.
        Direction = tcp == null
            ? DRM_TC_Dir.None
            : tcp.Direction switch
            {
                DeviceControlDev.TapControllerDir.Up => DRM_TC_Dir.Up,
                DeviceControlDev.TapControllerDir.Dn => DRM_TC_Dir.Down,
                _ => throw new ArgumentOutOfRangeException(),
            };
        TapFrom = tcp == null ? 0 : tcp.ActualTap;
        // A controller with TapCount taps has its last zero-based tap at TapCount - 1.
        TapEnd = tcp == null ? 0 : tcp.TapCount - 1;
        // Reverses a direction that would leave the tap range. For example, with 5 taps and
        // ActualTap 4 an Up request becomes Down, because there is no tap above.
        if ((TapFrom == TapEnd) && Direction == DRM_TC_Dir.Up)
        {
            Direction = DRM_TC_Dir.Down;
        }
        else if (TapFrom == 0 && Direction == DRM_TC_Dir.Down)
        {
            Direction = DRM_TC_Dir.Up;
        }
        Phase = phase;
    }

    public void NextTap()
    {
        // Without a known end (TapEnd -1 or 0) the tap never moves.
        if (TapEnd <= 0) { return; }
        // Moves one tap and reverses at each end. With TapEnd 3 going Up, the tap moves 2 to 3 and
        // turns Down, then 2, 1, 0, and turns Up again. Direction None leaves everything
        // unchanged.
        switch (Direction)
        {
            case DRM_TC_Dir.Up:
                TapFrom++;
                if (TapFrom == TapEnd) { Direction = DRM_TC_Dir.Down; }
                break;
            case DRM_TC_Dir.Down:
                TapFrom--;
                if (TapFrom == 0) { Direction = DRM_TC_Dir.Up; }
                break;
        }
    }

    /// <summary>
    /// The mask takes seven arguments: phase, zero-based From, To, direction, TapEnd (empty unless
    /// above 0), and the one-based From and To. With Header, the column titles fill the same
    /// positions. A transition with direction None prints as an empty string.
    /// </summary>
    public static string ToString(string mask, DRM_TCTransition trans, bool Header = false)
    {
        if (Header) { return string.Format(mask, "Phase", "From", "To", "Dir", "End", "From", "To"); }
        if (trans.Direction != DRM_TC_Dir.None)
            return string.Format(mask, trans.Phase, trans.TapFrom,
                trans.TapTo,
                trans.Direction,
                trans.TapEnd > 0 ? trans.TapEnd.ToString() : "",
                (trans.TapFrom + 1),// add one to the tap no.
                (trans.TapTo + 1)// add one to the tap no.
                );
        return string.Empty;
    }
    public static string ToString_FrDiPh(DRM_TCTransition trans, bool header = false) { return ToString("{5};{3};{0}", trans, header); }
    public static string ToString_PhFrTo(DRM_TCTransition trans, bool header = false) { return ToString("{0};{5};{6}", trans, header); }

    /// <summary>
    /// Example: phase "A", TapFrom 2, Up prints "A:3-&gt;4". The text constructor parses that form
    /// back to the same tap and direction.
    /// </summary>
    public override string ToString() { return ToString("{0}:{5}->{6}", this); }
    public string ToStringMask(string mask) { return ToString(mask, this); }
    public string ToString_Ph_From_Next() { return ToStringMask("{0}-{5}-{6}"); }
    public string ToString_Ph_From_End() { return ToStringMask("{0}-{5}-{4}"); }
}


public struct DRM_Tick
{
    public int Tick { get; set; }
    public static DRM_Tick Zero = new(0);
    /// <summary>
    /// The largest tick an int can hold. The long constructor clamps to the same value.
    /// </summary>
    public static DRM_Tick Last = new(int.MaxValue);
    /// <summary>
    /// Both properties scale by the 10 kHz rate: 25 ticks are 0.0025 s, or 2.5 ms.
    /// </summary>
    public double sec => (double)Tick * TickPeriod_s;
    public double msec => (double)Tick * 0.1;
    public const double Sampling_Hz = 10000;
    public const double TickPeriod_s = 0.0001;

    /// <summary>
    /// Arithmetic is done in long and passes through the clamping constructor. So 3 - 5 gives tick
    /// 0 instead of -2, and a sum above int.MaxValue stops at int.MaxValue.
    /// </summary>
    public static DRM_Tick operator -(DRM_Tick a, DRM_Tick b) { return new DRM_Tick((long)a.Tick - b.Tick); }
    public static DRM_Tick operator -(int a, DRM_Tick b) { return new DRM_Tick((long)a - b.Tick); }
    public static DRM_Tick operator -(DRM_Tick a, int b) { return new DRM_Tick((long)a.Tick - b); }
    public static DRM_Tick operator +(DRM_Tick a, DRM_Tick b) { return new DRM_Tick((long)a.Tick + b.Tick); }
    public static DRM_Tick operator +(int a, DRM_Tick b) { return new DRM_Tick((long)a + b.Tick); }
    public static DRM_Tick operator +(DRM_Tick a, int b) { return new DRM_Tick((long)a.Tick + b); }
    /// <summary>
    /// Mixed int overloads compare the raw tick count directly. Equals and GetHashCode below also
    /// use Tick alone.
    /// </summary>
    public static bool operator ==(DRM_Tick a, DRM_Tick b) { return a.Tick == b.Tick; }
    public static bool operator ==(int a, DRM_Tick b) { return a == b.Tick; }
    public static bool operator ==(DRM_Tick a, int b) { return a.Tick == b; }
    public static bool operator !=(DRM_Tick a, DRM_Tick b) { return a.Tick != b.Tick; }
    public static bool operator !=(int a, DRM_Tick b) { return a != b.Tick; }
    public static bool operator !=(DRM_Tick a, int b) { return a.Tick != b; }
    public static bool operator <(DRM_Tick a, DRM_Tick b) { return a.Tick < b.Tick; }
    public static bool operator >(DRM_Tick a, DRM_Tick b) { return a.Tick > b.Tick; }
    public static bool operator <=(DRM_Tick a, DRM_Tick b) { return a.Tick <= b.Tick; }
    public static bool operator >=(DRM_Tick a, DRM_Tick b) { return a.Tick >= b.Tick; }

    public static DRM_Tick Min(DRM_Tick a, DRM_Tick b) { return new DRM_Tick(Math.Min(a.Tick, b.Tick)); }
    public static DRM_Tick Min(DRM_Tick a, int b) { return new DRM_Tick(Math.Min(a.Tick, b)); }
    public static DRM_Tick Min(int a, DRM_Tick b) { return new DRM_Tick(Math.Min(a, b.Tick)); }
    public static DRM_Tick Max(DRM_Tick a, DRM_Tick b) { return new DRM_Tick(Math.Max(a.Tick, b.Tick)); }
    public static DRM_Tick Max(DRM_Tick a, int b) { return new DRM_Tick(Math.Max(a.Tick, b)); }
    public static DRM_Tick Max(int a, DRM_Tick b) { return new DRM_Tick(Math.Max(a, b.Tick)); }

    /// <summary>
    /// Converts seconds to ticks and truncates: 0.00015 s is 1.5 ticks, which becomes tick 1. This
    /// path goes through the int constructor, so a negative time is not clamped.
    /// </summary>
    public DRM_Tick(double s) : this((int)(s * Sampling_Hz))
    {
    }

    /// <summary>
    /// Keeps the value exactly as given, negative values included. Only the long overload clamps.
    /// </summary>
    public DRM_Tick(int tick)
    {
        Tick = tick;
    }

    public DRM_Tick(long tick)
    {
        Tick = (int)Math.Min(Math.Max(tick, 0), int.MaxValue);
    }

    public override bool Equals(object? obj)
    {
        if (obj is DRM_Tick drm)
        {
            return drm.Tick == Tick;
        }
        return false;
    }

    public override int GetHashCode() => Tick;

    public override string ToString()
    {
        return $"{Tick}";
    }

    public static double Tick2sec(int tick)
    {
        return tick * TickPeriod_s;
    }
}


/// <summary>
/// constant to calculate the filter coefficients of DRM_Filter
/// </summary>
public class DRM_Filter
{
    /// <summary>
    /// Each named constant equals CalcFilterCoeff_TP1 at its frequency. For example, 1 kHz gives 1
    /// - e^-0.1 ≈ 0.09516, and 1 Hz gives 1 - e^-0.0001 ≈ 9.9995e-5.
    /// </summary>
    public const double Sampling_Hz = 10000;
    public const double FilterCoeff_TP1_1Hz = 9.9995e-5;
    public const double FilterCoeff_TP1_10Hz = 0.0009995;
    public const double FilterCoeff_TP1_100Hz = 0.0099501662508;
    public const double FilterCoeff_TP1_1k0Hz = 0.095162582;
    public const double FilterCoeff_TP1_1k5Hz = 0.139292024;
    public const double FilterCoeff_TP1_2k0Hz = 0.181269247;
    public const double FilterCoeff_TP1_2k5Hz = 0.221199217;
    public const double FilterCoeff_TP1_4k0Hz = 0.329679954;
    public const double FilterCoeff_TP1_5k0Hz = 0.39346934;
    public const double FilterCoeff_TP1_Full = 1;

    /// <summary>
    /// Returns 1, the same value as FilterCoeff_TP1_Full, for a cutoff of 0 or one at or above the
    /// sampling rate. Otherwise it returns 1 - e^(-fg/10000). For example, fg 5000 gives 1 - e^-0.5
    /// ≈ 0.3935.
    /// </summary>
    public static double CalcFilterCoeff_TP1(double fg)
    {
        return (fg == 0 || fg >= Sampling_Hz) ? 1 : 1 - Math.Exp(-fg / Sampling_Hz);
    }
}
