namespace Peldetix.MeasurementMethod.MagneticBalance.DbModels
{
    /// <summary>
    /// View choice kept with the method: show absolute voltages instead of relative ones.
    /// </summary>
    public class MbMethodViewSettings
    {
        public MbMethodViewSettings() { }

        public MbMethodViewSettings(MbMethodViewSettings other)
        {
            DisplayVoltage = other.DisplayVoltage;
        }

        public bool DisplayVoltage { get; set; }
    }
}
