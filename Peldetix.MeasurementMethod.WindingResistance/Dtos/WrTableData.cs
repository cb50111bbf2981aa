/*
 * Table payload of one side result: one row per tap and phase.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.WindingResistance.Dtos
{
    public class WrTableData : TableData
    {
        /// <summary>
        /// The constructor tags every instance as a winding resistance table, so callers never set
        /// Kind themselves.
        /// </summary>
        public WrTableData() => Kind = MeasurementKind.WindingResistance;

        public int WindingIndex { get; set; }
        public bool DisplayTaps { get; set; }
        public List<WrTableRow> Rows { get; set; } = new();
    }

    public class WrTableRow
    {
        public int WindingIndex { get; set; }
        public int TapIndex { get; set; }
        /// <summary>
        /// The thermal print puts this in the tap column instead of TapIndex.
        /// </summary>
        public string TapLabel { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty;
        /// <summary>
        /// In the thermal print, the first row's ConnectionText (with its WindingIndex) forms the
        /// heading of the whole side.
        /// </summary>
        public string ConnectionText { get; set; } = string.Empty;
        public DateTimeOffset? Timestamp { get; set; }
        public double? ITest { get; set; }
        /// <summary>
        /// Unlike WrResult, measured values are nullable so a row can leave them empty; the thermal
        /// print shows ActualResistance and ActualPhDeviation, or the Corrected pair when corrected
        /// values are printed.
        /// </summary>
        public double? ActualResistance { get; set; }
        public double? CorrectedResistance { get; set; }
        public double? CalculatedTemperature { get; set; }
        public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();
        public double? ActualPhDeviation { get; set; }
        public bool? ActualPhDeviationPassed { get; set; }
        public double? CorrectedPhDeviation { get; set; }
        public bool? CorrectedPhDeviationPassed { get; set; }
    }
}
