namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;

/// <summary>
/// View choice kept with the method: list the X-side taps instead of the H-side ones.
/// </summary>
public class SciMethodViewSettings
{
    public SciMethodViewSettings() { }

    public SciMethodViewSettings(SciMethodViewSettings other)
    {
        DisplayXSide = other.DisplayXSide;
    }

    public bool DisplayXSide { get; set; }
}
