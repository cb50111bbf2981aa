using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.TurnsRatio.Dtos;

/// <summary>
/// Table data tagged with the turns-ratio measurement kind, so consumers can tell it apart from other
/// table data.
/// </summary>
public class TrTableData : TableData
{
    public TrTableData()
    {
        Kind = MeasurementKind.TrRatio;
    }

    /// <summary>
    /// Gets or sets the table rows.
    /// </summary>
    public List<TrpsTableRow> Rows { get; set; } = new();

    /// <summary>
    /// These flags control whether the table shows tap columns for each side.
    /// </summary>
    public bool DisplayHSideTaps { get; set; }

    public bool DisplayXSideTaps { get; set; }
}

