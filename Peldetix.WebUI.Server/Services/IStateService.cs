using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// In-memory state shared by the hubs, controllers and the device adapter for the program's lifetime.
/// </summary>
public interface IStateService
{
    /// <summary>
    /// Connection id of the local device's hub connection; null while none is connected.
    /// </summary>
    string? DeviceConnectionId { get; set; }

    /// <summary>
    /// Uuid the local device's client told when it connected.
    /// </summary>
    string? DeviceClientId { get; set; }

    /// <summary>
    /// True once the instrument answered on its serial port.
    /// </summary>
    bool DeviceFound { get; set; }

    /// <summary>
    /// Separator of exported CSV files.
    /// </summary>
    string CsvSeparator { get; set; }

    RunControlDto RunControl { get; }

    StatusFlags Flags { get; }
}
