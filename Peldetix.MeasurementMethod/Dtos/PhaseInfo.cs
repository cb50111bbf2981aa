/*
 * Holds one phase with its H-side and X-side connection strings. Every constructor except the copy
 * one chains to the three-argument form, so the parameterless one yields phase "A" with empty
 * connections. The copy constructor duplicates all three strings.
 */
using System.Diagnostics;
using System.ComponentModel.DataAnnotations;

namespace Peldetix.MeasurementMethod.Dtos;

[DebuggerDisplay("Phase={Phase}, {HSideConnection} / {XSideConnection}")]
public class PhaseInfo
{
    public PhaseInfo() : this("A") { }

    public PhaseInfo(string phase) : this(phase, string.Empty, string.Empty) { }

    public PhaseInfo(string phase, string hSideConnection, string xSideConnection)
    {
        Phase = phase;
        HSideConnection = hSideConnection;
        XSideConnection = xSideConnection;
    }

    public PhaseInfo(PhaseInfo other)
    {
        Phase = other.Phase;
        HSideConnection = other.HSideConnection;
        XSideConnection = other.XSideConnection;
    }

    [Required]
    public string Phase { get; set; }

    [Required]
    public string HSideConnection { get; set; }

    [Required]
    public string XSideConnection { get; set; }
}
