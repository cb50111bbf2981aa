/*
 * Stores a demagnetization test as a measurement method together with its settings. A new model
 * takes the default settings and the current method version. Clone goes through the copy
 * constructor, which gives the copy its own settings object, so a change to one model's settings
 * does not reach the other.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  class DemagMethodModel : MeasurementMethodBase
  {
    public const int ActualMethodVersion = 1;

    public DemagMethodModel()
    {
      Kind = MeasurementKind.Demagnetization;
      Title = "DM";
      Version = ActualMethodVersion;
    }

    public DemagMethodModel(DemagMethodModel other) : base(other)
    {
      Kind = MeasurementKind.Demagnetization;
      Title = other.Title;
      Settings = new DemagMethodSettings(other.Settings);
    }

    [Required] public DemagMethodSettings Settings { get; set; } = DemagMethodSettings.DefaultSettings;

    public override MeasurementMethodBase Clone()
    {
      return new DemagMethodModel(this);
    }
  }
}
