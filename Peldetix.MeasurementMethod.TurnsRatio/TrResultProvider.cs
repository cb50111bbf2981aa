/*
 * Supplies the TR names and types to the shared TurnsRatioResultProvider: the measurement kind,
 * the results abbreviation, the view and graph identifiers, the TR table data and the TR report
 * measurement.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Measurement.DbModels;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Peldetix.MeasurementMethod.TurnsRatio
{
    /// <summary>
    /// Result provider for turns-ratio tests with tap changers on both sides; results are keyed by
    /// H-side tap, X-side tap and phase. Everything but the kind's names is the turns-ratio PST
    /// provider's (TurnsRatioResultProvider).
    /// </summary>
    internal class TrResultProvider : TurnsRatioResultProvider<TrMethodModel, TrResultsModel>
    {
        /// <inheritdoc />
        public TrResultProvider(ILogger logger) : base(logger)
        {
        }

        protected override MeasurementKind OwnMeasurementKind => MeasurementKind.TrRatio;

        protected override string AbbreviateResultsName => TrHelpers.AbbreviateResultsName;

        /// <summary>
        /// Must equal the view type TrMethod builds from its prefix ("Tr" + "HSideView"), because
        /// that string is the ActiveViewType passed to CreateViewResults.
        /// </summary>
        protected override string HSideViewType => "TrHSideView";

        protected override string XSideViewType => "TrXSideView";

        /// <summary>
        /// These three names repeat the TrConstants values as literals, so a rename has to be made
        /// in both places.
        /// </summary>
        protected override string TableViewName => "TR-Table";

        protected override string VoltageRatioGraphViewName => "TR-VoltageRatioGraph";

        protected override string ErrorGraphViewName => "TR-ErrorGraph";

        protected override TableData CreateTableData(bool displayHSideTaps, bool displayXSideTaps, IEnumerable<TrpsTableRow> rows)
        {
            TrTableData tableData = new()
            {
                DisplayHSideTaps = displayHSideTaps,
                DisplayXSideTaps = displayXSideTaps
            };
            // The rows are appended to the table's own empty list, so an empty sequence yields a
            // table with no rows.
            tableData.Rows.AddRange(rows);
            return tableData;
        }

        public override string GraphVoltageRatioAbsolute => TrConstants.GraphVoltageRatioAbsolute;

        public override string GraphVoltageRatioRelative => TrConstants.GraphVoltageRatioRelative;

        public override string[] AllReportGraphs => TrConstants.AllReportGraphs;

        /// <summary>
        /// A new ReportTrMeasurement is returned each time; it returns itself as the interface's
        /// Measurement.
        /// </summary>
        public override IReportTurnsRatioMeasurement CreateReportMeasurement() => new ReportTrMeasurement();
    }
}
