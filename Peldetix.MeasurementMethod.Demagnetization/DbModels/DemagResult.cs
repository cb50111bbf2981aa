/*
 * Holds one demagnetization result: a timestamp, the phase, cycle counts and four flux readings.
 * Its copy constructor lets derived types, such as the live result object, start from an existing
 * result.
 */
using System;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  class DemagResult
  {
    public DemagResult()
    {
    }

    public DemagResult(DemagResult other)
    {
      Timestamp = other.Timestamp;
      PhaseConfiguration = other.PhaseConfiguration;
      Phase = other.Phase;
      TotalCycles = other.TotalCycles;
      CycleNr = other.CycleNr;
      MaximalFlux = other.MaximalFlux;
      MaximalRemanentFlux = other.MaximalRemanentFlux;
      InitialRemanentFlux = other.InitialRemanentFlux;
      FinalRemanentFlux = other.FinalRemanentFlux;
    }

    public DateTimeOffset? Timestamp { get; set; }
    public WindingResistancePhaseConfiguration PhaseConfiguration { get; set; }
    public string Phase { get; set; } = String.Empty;
    public int TotalCycles { get; set; }
    /// <summary>
    /// Null until a cycle number is set, while TotalCycles starts at 0.
    /// </summary>
    public int? CycleNr { get; set; }
    public double? MaximalFlux { get; set; }
    public double? MaximalRemanentFlux { get; set; }
    public double? InitialRemanentFlux { get; set; }
    public double? FinalRemanentFlux { get; set; }
  }
}
