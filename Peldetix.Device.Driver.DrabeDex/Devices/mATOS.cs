/*
 * Describes the mATOS device to the rest of the driver: its fixed test frequencies and voltages,
 * wildcard patterns for finding firmware update files, display names and the version of the loaded
 * driver assembly. The two calibration parameter classes each pair one calibration choice with an
 * Auto or Forced condition, and offer ready-made combinations as shared static instances.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public class mATOS : IDevice
{
    public static readonly TRFrequency Freq_50Hz = new(50000);
    public static readonly TRFrequency Freq_55Hz = new(55000);
    public static readonly TRFrequency Freq_60Hz = new(60000);
    public static readonly TRFrequency Freq_50Hzpm6p = new(50000, 6, 46900, 53100);
    public static readonly TRFrequency Freq_60Hzpm5p = new(60000, 5, 56900, 63100);

    /// <summary>
    /// Virtual, like the other patterns and names, so a derived device type can supply its own
    /// values.
    /// </summary>
    public virtual string[] FirmwareUpdateSerachPattern { get; } = { "mAtos-Update-*.zip" };

    public virtual string RX210UpdateSearchPatternMain { get; } = "80072-*.mot";

    public virtual string RX210UpdateSearchPatternTR { get; } = "80073-*.mot";

    /// <summary>
    /// Always false for this device type.
    /// </summary>
    public bool EnableWindingDetection => false;

    /// <summary>
    /// Each instance gets its own array, but the elements are the same shared static frequency
    /// objects, with the default listed first.
    /// </summary>
    public TRFrequency[] GetAllTestFreqs { get; } =
    {
               Freq_50Hz,Freq_55Hz, Freq_60Hz,Freq_50Hzpm6p, Freq_60Hzpm5p
        };


    public Version DriverVersion
    {
        get
        {
            // Reports the version of the assembly that contains this class, whatever assembly
            // calls it.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }
    }

    public virtual string DeviceName { get; } = "mATOS";

    public string DeviceNameShort { get; } = "mAtos";

    public virtual string DeviceNamePrinter { get; } = "Peldetix mATOS";

    public TRTestVoltage[] GetAllTestvoltages => TRTestVoltage.GetAllTestvoltages;


    public TRFrequency GetDefaultTestFreq => Freq_50Hz;
}


public class CalibTRParameter { 
    public CalibTRParameter(eSpeed speed,eCond Condition) {
        Speed = speed;
        this.Condition = Condition;
    }
    public enum eCond { Auto, Forced};
    public enum eSpeed { Slow, Fast };

    public eSpeed Speed;
    public eCond Condition;


    public static readonly CalibTRParameter SlowForced = new(eSpeed.Slow, eCond.Forced);
    public static readonly CalibTRParameter FastAuto = new(eSpeed.Fast, eCond.Auto);
    public static readonly CalibTRParameter FastForced = new(eSpeed.Fast, eCond.Forced);
}


public class CalibWRParameter
{
    public CalibWRParameter(eCalibType calType, eCond Condition)
    {
        this.CalibType = calType;
        this.Condition = Condition;
    }
    public enum eCond { Auto, Forced };
    public enum eCalibType { CalZero, CalVref, CheckZero, CheckVref, ClearUU, ClearPM }
    public eCalibType CalibType;
    public eCond Condition;
   
    public static readonly CalibWRParameter ZeroForced = new (eCalibType.CalZero, eCond.Forced);
    public static readonly CalibWRParameter VrefForces = new(eCalibType.CalVref, eCond.Forced);
}
