namespace Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

/// <summary>
/// View choice kept with the method: sweep the X-side taps instead of the H-side ones.
/// </summary>
public class TrpsMethodViewSettings
{
    public TrpsMethodViewSettings() { }

    public TrpsMethodViewSettings(TrpsMethodViewSettings other)
    {
        DisplayXSide = other.DisplayXSide;
    }

    public bool DisplayXSide { get; set; }
}
