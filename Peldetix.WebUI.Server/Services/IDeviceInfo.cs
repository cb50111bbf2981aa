namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// Identity and state of the connected instrument.
/// </summary>
public interface IDeviceInfo
{
    string Type { get; }
    string SerialNumber { get; }
    string CalibrationDate { get; }
    string CalibrationDueDate { get; }
    string SystemInformation { get; }
    string FirmwareVersion { get; }
    bool IsMeasurementRunning { get; }

    void UpdateCalibrationDueDate(DateTimeOffset date);
}
