using System.Diagnostics;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Report;

/// <summary>
/// The H-side and X-side connection of one phase, as shown in the report.
/// </summary>
[DebuggerDisplay("{Phase}: {HSideConnection} / {XSideConnection}")]
public class DoubleConnectionInfo(PhaseInfo phaseInfo)
{
    public string Phase { get; set; } = phaseInfo.Phase;

    public string HSideConnection { get; set; } = phaseInfo.HSideConnection;

    public string XSideConnection { get; set; } = phaseInfo.XSideConnection;
}
