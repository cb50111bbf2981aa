/*
 * Defines the nested shape used to serialize TRPS results for a view. Phase infos sit at the top,
 * then one entry per H-side/X-side tap combination with its rated voltages and ratio. Under each
 * entry is one measured result per phase, with error, pass state and a running flag.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

// Added here because of code analysis warning
#pragma warning disable CA1002 // Do not expose generic lists

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;

#pragma warning restore CA1002

/// <summary>
/// DTO used to serialize TRPS data.
/// </summary>
public class TrpsViewResultsDto
{
    /// <summary>
    /// Derived from PhaseInfos on every read, so it always matches the list's current length.
    /// </summary>
    public int PhaseCount =>
        this.PhaseInfos.Count;

    public List<PhaseInfo> PhaseInfos { get; set; } = new();

    public List<TrpsTapResultsDto> TapResults { get; set; } = new();
}

public class TrpsTapResultsDto
{
    public int HSideTapIndex { get; set; }

    public int XSideTapIndex { get; set; }

    public double? HSideRatedVoltage { get; set; }

    public double? XSideRatedVoltage { get; set; }

    public double? RatedVoltageRatio { get; set; }

    public List<TrpsMeasurementResultDto> PhaseResults { get; set; } = new();
}

public class TrpsMeasurementResultDto : TrpsResult
{
    public double? Error { get; set; }

    public bool? TestPassed { get; set; }

    public bool IsTestRunning { get; set; }
}
