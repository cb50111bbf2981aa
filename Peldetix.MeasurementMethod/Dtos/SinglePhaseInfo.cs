/*
 * Holds one phase with a single connection string. Constructors chain to the two-argument form, so
 * the parameterless one gives phase "A" and an empty connection. The copy constructor duplicates
 * both.
 */
using System.Diagnostics;
using System.ComponentModel.DataAnnotations;

namespace Peldetix.MeasurementMethod.Dtos;

[DebuggerDisplay("Phase={Phase}, {Connection}")]
public class SinglePhaseInfo
{
    public SinglePhaseInfo() : this("A") { }

    public SinglePhaseInfo(string phase) : this(phase, string.Empty) { }

    public SinglePhaseInfo(string phase, string connection)
    {
        Phase = phase;
        Connection = connection;
    }

    public SinglePhaseInfo(SinglePhaseInfo other)
    {
        Phase = other.Phase;
        Connection = other.Connection;
    }

    [Required]
    public string Phase { get; set; }

    [Required]
    public string Connection { get; set; }
}
