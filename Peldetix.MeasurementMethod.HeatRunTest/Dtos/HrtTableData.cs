/*
 * Table payload holding one winding's heat-run rows. The constructor sets the shared Kind to
 * heat-run so the table base identifies the measurement.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;

using System.Collections.Generic;

namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

public class HrtTableData : TableData
{
    public int WindingIndex { get; set; }
    public List<HrtTableRow> Rows { get; set; } = new List<HrtTableRow>();

    public HrtTableData()
    {
        Kind = MeasurementKind.HeatRunTest;
    }
}
