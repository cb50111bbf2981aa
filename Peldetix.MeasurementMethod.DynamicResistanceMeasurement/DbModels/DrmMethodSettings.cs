/*
 * Holds the tap changer test settings that are stored as JSON: test current, trigger level and
 * post-trigger time, motor current options, side and connection choices, and recovery time.
 * Defaults come from private constants, so DefaultSettings, the property initializers and a
 * parameterless instance all agree. The copy constructor duplicates every stored property.
 * MeasureResistance is derived and left out of serialization.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;

public class DrmMethodSettings
{
    private const double DefaultTestCurrent = 1.0;
    private const double DefaultDynamicTriggerLevel = 0.95;
    private const double DefaultTcFrequency = 50.0;
    private const double DefaultTcCurrentRange = 10.0;
    private const double DefaultDynamicPostTriggerTime = 0.2;
    private const int DefaultRecoveryTime = 5;

    /// <summary>
    /// Builds a new instance on every read, so a caller can change it without touching anyone
    /// else's defaults. It sets the same values the initializers already give, with every flag
    /// false.
    /// </summary>
    public static DrmMethodSettings DefaultSettings
    {
        get
        {
            return new DrmMethodSettings
            {
                UseXSideTapChanger = false,
                UsePhaseNeutralConnection = false,
                TestCurrent = DefaultTestCurrent,
                DynamicTriggerLevel = DefaultDynamicTriggerLevel,
                DynamicAutoShortcircuit = false,
                DynamicPostTriggerTime = DefaultDynamicPostTriggerTime,
                TcMeasureMotorCurrent = false,
                TcFrequency = DefaultTcFrequency,
                TcCurrentRange = DefaultTcCurrentRange,
                RecoveryTime = DefaultRecoveryTime
            };
        }
    }

    public double TestCurrent { get; set; } = DefaultTestCurrent;
    public double DynamicTriggerLevel { get; set; } = DefaultDynamicTriggerLevel;
    public double DynamicPostTriggerTime { get; set; } = DefaultDynamicPostTriggerTime;
    public double TcFrequency { get; set; } = DefaultTcFrequency;
    public double TcCurrentRange { get; set; } = DefaultTcCurrentRange;
    public int RecoveryTime { get; set; } = DefaultRecoveryTime;

    public DrmMethodSettings()
    {
    }

    /// <summary>
    /// Copies all ten stored properties. A property added later must also be copied here, or copies
    /// will quietly keep its default. Passing null throws NullReferenceException on the first read.
    /// </summary>
    public DrmMethodSettings(DrmMethodSettings other)
    {
        UseXSideTapChanger = other.UseXSideTapChanger;
        UsePhaseNeutralConnection = other.UsePhaseNeutralConnection;
        TestCurrent = other.TestCurrent;
        DynamicTriggerLevel = other.DynamicTriggerLevel;
        DynamicAutoShortcircuit = other.DynamicAutoShortcircuit;
        DynamicPostTriggerTime = other.DynamicPostTriggerTime;
        TcMeasureMotorCurrent = other.TcMeasureMotorCurrent;
        TcFrequency = other.TcFrequency;
        TcCurrentRange = other.TcCurrentRange;
        RecoveryTime = other.RecoveryTime;
    }

    public bool UseXSideTapChanger { get; set; }
    public bool UsePhaseNeutralConnection { get; set; }
    public bool DynamicAutoShortcircuit { get; set; }
    public bool TcMeasureMotorCurrent { get; set; }

    /// <summary>
    /// Computed from DynamicAutoShortcircuit and not written to JSON, so after deserialization it
    /// follows the value that was read. For example, DynamicAutoShortcircuit true gives
    /// MeasureResistance false.
    /// </summary>
    [JsonIgnore]
    public bool MeasureResistance
    {
        get { return !DynamicAutoShortcircuit; }
    }
}
