/*
 * Carries the phase, the from/to tap indexes and the view that pick one transition for a
 * single-transition thermal printout.
 */
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;

internal class DrmPrintViewParameters
{
    public string Phase { get; set; } = string.Empty;

    public int FromTapIndex { get; set; }

    public int ToTapIndex { get; set; }

    public DrmView CurrentView { get; set; }
}
