/*
 * Shapes TRPS results for the result table. TrpsTableData holds the rows and flags for showing the
 * H-side and X-side tap columns. Each TrpsTableRow extends a measured TrpsResult with tap labels,
 * connections, rated voltages, rated ratio, error and pass state.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;

namespace Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;

public class TrpsTableData : TableData
{
    public TrpsTableData()
    {
        // Fixes the kind in the constructor, so code that only sees the base TableData can tell
        // which measurement method produced it.
        Kind = MeasurementKind.TurnsRatioPst;
    }

    /// <summary>
    /// Gets or sets the table rows.
    /// </summary>
    public List<TrpsTableRow> Rows { get; set; } = new();

    public bool DisplayHSideTaps { get; set; }

    public bool DisplayXSideTaps { get; set; }
}

public class TrpsTableRow : TrpsResult
{
    public string HSideTapLabel { get; set; } = string.Empty;

    public string XSideTapLabel { get; set; } = string.Empty;

    public string HSideConnection { get; set; } = string.Empty;

    public string XSideConnection { get; set; } = string.Empty;

    public double? HSideRatedVoltage { get; set; }

    public double? XSideRatedVoltage { get; set; }

    public double? RatedVoltageRatio { get; set; }

    public double? Error { get; set; }

    public bool? TestPassed { get; set; }
}
