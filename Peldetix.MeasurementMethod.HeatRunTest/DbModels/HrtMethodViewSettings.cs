namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

/// <summary>
/// View choice kept with the method: show the winding values as temperatures instead of resistances.
/// </summary>
public class HrtMethodViewSettings
{
    public HrtMethodViewSettings() { }

    public HrtMethodViewSettings(HrtMethodViewSettings other)
    {
        DisplayAsTemperature = other.DisplayAsTemperature;
    }

    public bool DisplayAsTemperature { get; set; }
}
