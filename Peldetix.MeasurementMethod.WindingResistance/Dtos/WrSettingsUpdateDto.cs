/*
 * Carries the winding resistance settings that a measurement settings update sends.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistance.Dtos
{
    public class WrSettingsUpdateDto : MeasurementSettingsUpdate
    {
        public WrMethodSettings? Settings { get; set; }
    }
}
