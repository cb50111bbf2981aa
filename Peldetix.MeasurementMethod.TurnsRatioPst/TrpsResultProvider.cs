/*
 * Supplies the turns-ratio PST specifics to the generic turns-ratio result provider: its
 * measurement kind, view and graph names, report graph list, a factory for table data and one for
 * report measurements. Every member is an override, so the base class decides when each is used.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.Measurement.DbModels;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Peldetix.MeasurementMethod.TurnsRatioPst
{
    /// <summary>
    /// Result provider for turns-ratio PST tests with tap changers on both sides; results are keyed by
    /// H-side tap, X-side tap and phase.
    /// </summary>
    internal class TrpsResultProvider : TurnsRatioResultProvider<TrpsMethodModel, TrpsResultsModel>
    {
        /// <inheritdoc />
        public TrpsResultProvider(ILogger logger) : base(logger)
        {
        }

        protected override MeasurementKind OwnMeasurementKind => MeasurementKind.TurnsRatioPst;

        protected override string AbbreviateResultsName => TrpsHelpers.AbbreviateResultsName;

        /// <summary>
        /// These view identifiers are fixed literals; renaming one changes the name the base class
        /// gets for that view.
        /// </summary>
        protected override string HSideViewType => "TrpsHSideView";

        protected override string XSideViewType => "TrpsXSideView";

        protected override string TableViewName => "TRPS-Table";

        protected override string VoltageRatioGraphViewName => "TRPS-VoltageRatioGraph";

        protected override string ErrorGraphViewName => "TRPS-ErrorGraph";

        protected override TableData CreateTableData(bool displayHSideTaps, bool displayXSideTaps, IEnumerable<TrpsTableRow> rows)
        {
            // The display flags are stored on the table unchanged.
            TrpsTableData tableData = new()
            {
                DisplayHSideTaps = displayHSideTaps,
                DisplayXSideTaps = displayXSideTaps
            };
            // Rows are appended in the order the enumerable yields them, after any rows the new
            // table already holds.
            tableData.Rows.AddRange(rows);
            return tableData;
        }

        public override string GraphVoltageRatioAbsolute => TrpsConstants.GraphVoltageRatioAbsolute;

        public override string GraphVoltageRatioRelative => TrpsConstants.GraphVoltageRatioRelative;

        public override string[] AllReportGraphs => TrpsConstants.AllReportGraphs;

        /// <summary>
        /// Returns a new instance on every call, so callers never share one report measurement
        /// object.
        /// </summary>
        public override IReportTurnsRatioMeasurement CreateReportMeasurement() => new ReportTrpsMeasurement();
    }
}
