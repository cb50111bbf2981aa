/*
 * Abstract base for per-phase settings that names a winding index and a terminal configuration on
 * each side. Every constructor leaves both terminal strings non-null. Phase defaults to "A" and
 * the winding indexes to 0.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;

namespace Peldetix.MeasurementMethod.DbModels;

[DebuggerDisplay("Phase={Phase}, {HSideWindingIndex}={HSideTerminalConfig}, {XSideWindingIndex}={XSideTerminalConfig}")]
public abstract class PhaseConfiguration
{
    protected PhaseConfiguration()
    {
        Phase = "A";
        HSideTerminalConfig = string.Empty;
        XSideTerminalConfig = string.Empty;
    }

    protected PhaseConfiguration(string phase)
    {
        Phase = phase;
        HSideTerminalConfig = string.Empty;
        XSideTerminalConfig = string.Empty;
    }

    /// <summary>
    /// Runs the phase constructor first, then replaces its empty terminal strings and zero indexes
    /// with the given values.
    /// </summary>
    protected PhaseConfiguration(string phase, int hSideWindingIndex, string hSideTerminalConfig,
                                 int xSideWindingIndex, string xSideTerminalConfig) : this(phase)
    {
        HSideWindingIndex = hSideWindingIndex;
        HSideTerminalConfig = hSideTerminalConfig;
        XSideWindingIndex = xSideWindingIndex;
        XSideTerminalConfig = xSideTerminalConfig;
    }

    [Required]
    public string Phase { get; set; }
    public int HSideWindingIndex { get; set; }
    public string HSideTerminalConfig { get; set; }
    public int XSideWindingIndex { get; set; }
    public string XSideTerminalConfig { get; set; }
}
