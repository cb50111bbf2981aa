/*
 * Holds the test's step size, start current and tester wiring, and derives the step count from the
 * step.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  class DemagMethodSettings
  {
    /// <summary>
    /// Builds a new object on each access, so a caller can change it without touching the defaults.
    /// The default start current here is 2.0, while the plain constructor leaves 1.0.
    /// </summary>
    public static DemagMethodSettings DefaultSettings => new()
    {
      Step = DemagStep.Fine90A,
      StartCurrent = 2.0,
      PstConnection = DemagPstConnection.Dd0D12
    };

    public DemagMethodSettings() { }

    public DemagMethodSettings(DemagMethodSettings other)
    {
      Step = other.Step;
      StartCurrent = other.StartCurrent;
      PstConnection = other.PstConnection;
    }

    [Required] public DemagStep Step { get; set; }
    [Required] public double StartCurrent { get; set; } = 1.0;
    public DemagPstConnection PstConnection { get; set; }
    /// <summary>
    /// Computed from Step on each read and left out of JSON, so it is never stored.
    /// </summary>
    [JsonIgnore] public int StepCount => DemagHelpers.GetDemagStepCount(Step);
  }
}
