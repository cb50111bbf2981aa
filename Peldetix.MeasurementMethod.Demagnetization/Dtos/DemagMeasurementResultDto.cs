/*
 * Extends a stored demagnetization result with live data for display: the copy constructor carries
 * over the base result fields, and the start current, chart points, axis limits and current and
 * flux readings are added on top.
 */
using System.Collections.Generic;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;

namespace Peldetix.MeasurementMethod.Demagnetization.Dtos
{
  class DemagMeasurementResultDto : DemagResult
  {
    public DemagMeasurementResultDto() { }
    public DemagMeasurementResultDto(DemagResult other) : base(other) { }

    public double StartCurrent { get; set; }

    public ICollection<DemagPoint> ChartPoints { get; set; } = new List<DemagPoint>();

    /// <summary>
    /// The X axis starts at 0.01 and the Y axis at 1 until larger limits are set.
    /// </summary>
    public float ChartXMax { get; set; } = 0.01F;

    public float ChartYMax { get; set; } = 1;

    public double? ITest { get; set; }

    public double? MagneticFlux { get; set; }

    public bool Updatechart { get; set; }
  }
}
