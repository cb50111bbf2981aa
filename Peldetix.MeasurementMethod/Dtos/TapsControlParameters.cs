/*
 * Tap-change settings holding a mode name, a direction, and automatic change and reverse flags,
 * all false by default.
 */
namespace Peldetix.MeasurementMethod.Dtos;

public class TapsControlParameters
{
    public string TapMode { get; set; } = string.Empty;
    public bool DirectionUp { get; set; }
    public bool ChangeAutomatically { get; set; }
    public bool ReverseAutomatically { get; set; }
}
