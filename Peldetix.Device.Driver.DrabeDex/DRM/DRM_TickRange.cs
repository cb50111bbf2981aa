using System;

namespace Peldetix.Device.Driver.DrabeDex.DRM;

/// <summary>
/// Inclusive range of ticks, From..To. Like DRM_RangeX, 0->-1 is the empty range with length 0.
/// A class, so a range held in a field or property can be widened in place.
/// </summary>
public class DRM_TickRange
{
    public DRM_Tick From { get; set; }
    public DRM_Tick To { get; set; }

    public static DRM_TickRange Empty => new DRM_TickRange(false);

    /// <summary>
    /// Ticks in the range, To - From + 1; zero when empty.
    /// </summary>
    public DRM_Tick Length => new DRM_Tick(Math.Max(0, To.Tick - From.Tick + 1));

    public bool IsEmpty => To.Tick < From.Tick;

    public DRM_TickRange(DRM_Tick from, DRM_Tick to) : this(from.Tick, to.Tick)
    {
    }

    public DRM_TickRange(int from, int to)
    {
        From = new DRM_Tick(from);
        To = new DRM_Tick(to);
    }

    /// <summary>
    /// false: the empty range; true: every tick from 0 to DRM_Tick.Last.
    /// </summary>
    public DRM_TickRange(bool all)
    {
        if (all)
        {
            From = DRM_Tick.Zero;
            To = DRM_Tick.Last;
        }
        else Clear();
    }

    public void Clear()
    {
        From = new DRM_Tick(0);
        To = new DRM_Tick(-1);
    }

    public bool isInRange(int tick) => tick >= From.Tick && tick <= To.Tick;

    /// <summary>
    /// Widens this range to cover r as well; an empty range takes r as it is.
    /// </summary>
    public void OR(DRM_TickRange r)
    {
        if (r == null || r.IsEmpty) return;
        if (IsEmpty)
        {
            From = r.From;
            To = r.To;
            return;
        }
        From = new DRM_Tick(Math.Min(From.Tick, r.From.Tick));
        To = new DRM_Tick(Math.Max(To.Tick, r.To.Tick));
    }

    public void ForEach_int(Action<int> action)
    {
        for (int i = From.Tick; i <= To.Tick; i++)
            action.Invoke(i);
    }

    public override string ToString()
    {
        return $"{From}->{To}";
    }
}
