namespace Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;

/// <summary>
/// The tap pair selected on both sides, used to print only the results of that pair.
/// </summary>
internal class ActualTaps(int hSideTapIndex, int xSideTapIndex)
{
    public int HSideTapIndex { get; } = hSideTapIndex;

    public int XSideTapIndex { get; } = xSideTapIndex;
}
