namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;

/// <summary>
/// What the actual view shows, handed to the thermal print of the view: the phase and the taps of
/// the measurement graph.
/// </summary>
internal class FrslPrintViewParameters
{
   public string Phase { get; set; } = "A";

   public FrslPrintViewTaps? Taps { get; set; }
}

internal class FrslPrintViewTaps
{
   public int HSideTapIndex { get; set; }

   public int XSideTapIndex { get; set; }
}
