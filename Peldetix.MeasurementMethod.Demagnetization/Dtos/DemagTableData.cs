/*
 * Holds one table row of demagnetization data. The constructor fixes its kind to demagnetization.
 * The row carries phase info, the start current, cycle counts and flux values, and the nullable
 * values stay null until they are set.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.Demagnetization.Dtos
{
  class DemagTableData : TableData
  {
    public DemagTableData() => Kind = MeasurementKind.Demagnetization;

    public PhaseInfo PhaseInfo { get; set; } = new PhaseInfo();
    public double StartCurrent { get; set; }
    public int TotalCycles { get; set; } 
    public int? CycleNr { get; set; }
    public double? MaximalFlux { get; set; }
    public double? MaximalRemanentFlux { get; set; }
    public double? InitialRemanentFlux { get; set; }
    public double? FinalRemanentFlux { get; set; }
  }
}
