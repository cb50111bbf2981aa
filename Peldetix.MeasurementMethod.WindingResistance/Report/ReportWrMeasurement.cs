/*
 * Report model of a winding resistance measurement: formatted method settings, one entry per side
 * result with its rows, and the report graphs. Numeric values are carried as preformatted strings.
 * Only timestamps, the tap-display flag and the pass flags keep their own types, so formatting has
 * to happen before the model is filled.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;

namespace Peldetix.MeasurementMethod.WindingResistance.Report
{
    /// <summary>
    /// Report model for one winding resistance measurement; values are preformatted strings.
    /// </summary>
    public class ReportWrMeasurement : ReportMeasurement
    {
        /// <summary>
        /// The enum member name of MeasurementKind.WindingResistance, i.e. "WindingResistance", is
        /// set once at construction.
        /// </summary>
        public override string Kind { get; } = MeasurementKind.WindingResistance.ToString();
        /// <summary>
        /// The same "WR" short name for every instance, independent of any setting.
        /// </summary>
        public override string MethodShortName { get; } = "WR";
        public ReportWrSettings Settings { get; set; } = new();
        public List<ReportWrSideResults> SideResults { get; set; } = new();
        /// <summary>
        /// Starts empty; a report without graphs keeps an empty list rather than null.
        /// </summary>
        public List<Graph> Graphs { get; set; } = new();
    }

    public class ReportWrSettings
    {
        public string HSideCurrent { get; set; } = string.Empty;
        public string XSideCurrent { get; set; } = string.Empty;
        public string StabilityCondition { get; set; } = string.Empty;
        public string MaximumDeviation { get; set; } = string.Empty;
        public string ReferenceTemperature { get; set; } = string.Empty;
        public string EnabledTemperatureProbes { get; set; } = string.Empty;
    }

    public class ReportWrSideResults
    {
        /// <summary>
        /// Winding and Connection are display text for the side as a whole, while each
        /// ReportWrResult also carries its own Connection.
        /// </summary>
        public string Winding { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty;
        /// <summary>
        /// Held per side, so one side can show tap labels while another doesn't.
        /// </summary>
        public bool DisplayTaps { get; set; }
        public List<ReportWrResult> Results { get; set; } = new();
    }

    public class ReportWrResult
    {
        public DateTimeOffset? Timestamp { get; set; }
        public string TapLabel { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty;
        public string ITest { get; set; } = string.Empty;
        public string ActualResistance { get; set; } = string.Empty;
        public string CorrectedResistance { get; set; } = string.Empty;
        public string AverageTemperature { get; set; } = string.Empty;
        public string ActualPhDeviation { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a row can carry no pass verdict at all, which is distinct from a failed
        /// check (false); the corrected flag works the same way.
        /// </summary>
        public bool? ActualPhDeviationPassed { get; set; }
        public string CorrectedPhDeviation { get; set; } = string.Empty;
        public bool? CorrectedPhDeviationPassed { get; set; }
    }
}
