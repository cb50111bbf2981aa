/*
 * Holds the server's shared device connection ids, device-found flag, CSV separator (default ";"),
 * run control and status flags.
 */
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.WebUI.Server.Services;

public class State : IStateService
{
    public string? DeviceConnectionId { get; set; }

    public string? DeviceClientId { get; set; }

    public bool DeviceFound { get; set; }

    public string CsvSeparator { get; set; } = ";";

    public RunControlDto RunControl { get; } = new();

    public StatusFlags Flags { get; } = new();
}
