/*
 * Table payload for FRSL results: the rows, flags for showing the tap columns, the reference
 * temperature and a single-phase flag. The constructor marks the payload as the FRSL kind.
 */
using System.Collections.Generic;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;

public class FrslTableDataDto : TableData
{
	public List<FrslTableRow> Rows { get; set; } = new List<FrslTableRow>();

	public bool DisplayHSideTaps { get; set; }

	public bool DisplayXSideTaps { get; set; }

	public double ReferenceTemperature { get; set; }

	public bool IsSinglePhase { get; set; }

	public FrslTableDataDto()
	{
		base.Kind = MeasurementKind.FRSL;
	}
}
