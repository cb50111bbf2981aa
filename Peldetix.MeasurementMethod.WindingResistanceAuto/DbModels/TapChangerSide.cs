namespace Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels
{
    /// <summary>
    /// The winding whose taps a group of readings runs over.
    /// </summary>
    public enum TapChangerSide
    {
        HSide,
        XSide
    }
}
