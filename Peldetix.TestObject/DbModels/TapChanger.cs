/*
 * Settings of a tap changer: its type, pulse duration, maximum time for a tap change, and whether
 * it changes taps automatically.
 */
namespace Peldetix.TestObject.DbModels;

public class TapChanger
{
    public const int DefaultMaxTapChangeDuration = 7;
    public const int DefaultPulseDuration = 1;

    public TapChanger()
    {

    }

    /// <summary>
    /// A null source leaves the defaults in place: pulse duration 1, maximum duration 7, and the
    /// type and automatic flag at their default values.
    /// </summary>
    public TapChanger(TapChanger other)
    {
        if (other == null) return;

        Type = other.Type;
        MaxTapChangeDuration = other.MaxTapChangeDuration;
        PulseDuration = other.PulseDuration;
        IsAutomatic = other.IsAutomatic;
    }

    public TapChangerType Type { get; set; }

    public int PulseDuration { get; set; } = DefaultPulseDuration;

    public int MaxTapChangeDuration { get; set; } = DefaultMaxTapChangeDuration;

    public bool IsAutomatic { get; set; }
}
