namespace Peldetix.MeasurementMethod.MagneticBalance.Dtos
{
    using Peldetix.Measurement.DbModels;
    using Peldetix.MeasurementMethod.Dtos;
    using Peldetix.MeasurementMethod.MagneticBalance.DbModels;

    /// <summary>
    /// Carries new MB settings; a null Settings value means no settings are sent.
    /// </summary>
    public class MbSettingsUpdateDto : MeasurementSettingsUpdate
    {
        public MbSettingsUpdateDto()
        {
            Kind = MeasurementKind.MB;
        }

        public MbMethodSettings? Settings { get; set; }
    }
}
