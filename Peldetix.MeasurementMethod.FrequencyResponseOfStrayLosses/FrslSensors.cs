namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;

/// <summary>
/// Index of each probe in a result's Temperatures array: the external probe comes first, then T1
/// to T5, as the instrument reports them.
/// </summary>
internal enum FrslSensors
{
   External = 0,
   T1 = 1,
   T2 = 2,
   T3 = 3,
   T4 = 4,
   T5 = 5
}
