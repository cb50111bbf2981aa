namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// Safety and run state of the instrument, pushed to the clients as "StatusFlags" whenever one changes.
/// </summary>
public class StatusFlags
{
    public bool MeasurementRunning { get; set; }
    public bool Unsafe { get; set; }
    public bool EmergencyStopPressed { get; set; }
    public bool FanBlocked { get; set; }
    public bool FanDisconnected { get; set; }
    public bool ClampDisconnected { get; set; }
    public bool TapSwitchPressed { get; set; }
    public bool OverTemperature { get; set; }
}
