/*
 * Holds the user's view choices for tap changer results: phase, selected view and the from and to
 * tap pair. Defaults are phase A, the Drm view and the transition from tap 0 to tap 1.
 */
namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class DrmMethodViewSettings
{
    public DrmMethodViewSettings()
    {
        Phase = "A";
        SelectedView = DrmView.Drm;
        SelectedFromTapIndex = 0;
        SelectedToTapIndex = 1;
    }

    /// <summary>
    /// Copies all four properties one by one.
    /// </summary>
    public DrmMethodViewSettings(DrmMethodViewSettings other)
    {
        Phase = other.Phase;
        SelectedView = other.SelectedView;
        SelectedFromTapIndex = other.SelectedFromTapIndex;
        SelectedToTapIndex = other.SelectedToTapIndex;
    }

    public string Phase { get; set; }
    public DrmView SelectedView { get; set; }
    public int SelectedFromTapIndex { get; set; }
    public int SelectedToTapIndex { get; set; }
}
