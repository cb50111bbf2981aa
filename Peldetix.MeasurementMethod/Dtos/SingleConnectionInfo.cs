/*
 * Pairs one phase name with its connection text; both stay settable after construction.
 */
using System.Diagnostics;

namespace Peldetix.MeasurementMethod.Dtos;

/// <summary>
/// The debugger shows each instance as its phase, a colon, then its connection.
/// </summary>
[DebuggerDisplay("{Phase}: {Connection}")]
public class SingleConnectionInfo(string phase, string connection)
{
    public string Phase { get; set; } = phase;

    public string Connection { get; set; } = connection;
}
