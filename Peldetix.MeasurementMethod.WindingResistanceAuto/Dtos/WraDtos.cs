/*
 * Data shapes for the auto-transformer winding resistance test: the table given to a result view,
 * its rows, and a settings update that carries new method settings. Each row joins a stored
 * reading with the terminals and temperature-corrected resistances that the result provider adds.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto.Dtos
{
    public class WraTableData : TableData
    {
        /// <summary>
        /// Sets Kind to WRA on construction, so every instance reports this method's kind.
        /// </summary>
        public WraTableData() => Kind = MeasurementKind.WRA;

        public string Name { get; set; } = string.Empty;
        public AutoWindingPart WindingPart1 { get; set; }
        public AutoWindingPart WindingPart2 { get; set; }
        public bool DisplayTaps { get; set; }
        public List<WraTableRow> Rows { get; set; } = new();
    }

    /// <summary>
    /// A stored reading with its terminals and both parts' resistances corrected to reference
    /// temperature.
    /// </summary>
    public class WraTableRow : WraResult
    {
        public WraTableRow() { }

        /// <summary>
        /// Starts the row from a stored reading through the WraResult constructor that takes a
        /// result.
        /// </summary>
        public WraTableRow(WraResult result) : base(result) { }

        public string TapLabel { get; set; } = string.Empty;
        public string EnergizedTerminals { get; set; } = string.Empty;
        public string MeasuredPart1Terminals { get; set; } = string.Empty;
        public string MeasuredPart2Terminals { get; set; } = string.Empty;
        /// <summary>
        /// Null when the part's resistance or the reading's calculated temperature is missing.
        /// </summary>
        public double? CorrectedResistancePart1 { get; set; }
        public double? CorrectedResistancePart2 { get; set; }
    }

    public class WraSettingsUpdateDto : MeasurementSettingsUpdate
    {
        public WraMethodSettings? Settings { get; set; }
    }
}
