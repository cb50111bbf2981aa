/*
 * ToString packs the flags in the order continuous, next, run, stop, with a dash for each hidden
 * one. For example, only Run and Stop visible gives "--RS".
 */
namespace Peldetix.MeasurementMethod.Dtos;

/// <summary>
///   Defines which 'RUN' and 'STOP' buttons are displayed and their corresponding enabled states.
/// </summary>
public record RunControlDto
{
    public bool NextVisible { get; set; }
    public bool ContinuousVisible { get; set; }
    public bool RunVisible { get; set; }
    public bool StopVisible { get; set; }

    public override string ToString()
    {
        return $"{(ContinuousVisible ? "C" : "-")}{(NextVisible ? "N" : "-")}{(RunVisible ? "R" : "-")}{(StopVisible ? "S" : "-")}";
    }
}
