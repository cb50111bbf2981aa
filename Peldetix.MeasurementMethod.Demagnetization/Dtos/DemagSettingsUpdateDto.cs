/*
 * Wraps a complete demagnetization settings object as the settings update type that the factory
 * registers.
 */
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.Demagnetization.Dtos
{
  class DemagSettingsUpdateDto : MeasurementSettingsUpdate
  {
    public DemagMethodSettings Settings { get; set; }

    public DemagSettingsUpdateDto() { }
  }
}
