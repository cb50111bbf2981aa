/*
 * Settings update, table, live result and view results of the short-circuit impedance test.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;

/// <summary>
/// View, result view and message names shared with the client and the report.
/// </summary>
internal static class SciConstants
{
    public const string SciHSideView = "SciHSideView";
    public const string SciXSideView = "SciXSideView";

    public const string ResultViewTable = "SCI-Table";

    public const string SciResult = "SciResult";
    public const string SciViewResults = "SciViewResults";
}

/// <summary>
/// A null Settings value means no settings are sent.
/// </summary>
public class SciSettingsUpdate : MeasurementSettingsUpdate
{
    public SciMethodSettings? Settings { get; set; }
}

public class SciTableData : TableData
{
    public SciTableData()
    {
        Kind = MeasurementKind.SciShortCircuitImpedance;
    }

    public List<SciTableRow> Rows { get; set; } = new();

    public bool DisplayHSideTaps { get; set; }

    public bool DisplayXSideTaps { get; set; }
}

/// <summary>
/// One result with its tap labels, connections, rated voltage and relative impedance.
/// </summary>
public class SciTableRow : SciResult
{
    public string HSideTapLabel { get; set; } = string.Empty;

    public string XSideTapLabel { get; set; } = string.Empty;

    public string HSideConnection { get; set; } = string.Empty;

    public string XSideConnection { get; set; } = string.Empty;

    public double? HSideRatedVoltage { get; set; }

    public double? RelativeImpedance { get; set; }
}

public class SciMeasurementResultDto : SciResult
{
    public double? RelativeImpedance { get; set; }

    /// <summary>
    /// Marks the phase whose test is still running.
    /// </summary>
    public bool IsTestRunning { get; set; }
}

public class SciViewResultsDto
{
    public int PhaseCount => PhaseInfos.Count;

    public List<PhaseInfo> PhaseInfos { get; set; } = new();

    public List<SciMeasurementResultDto> Results { get; set; } = new();
}
