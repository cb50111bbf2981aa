/*
 * Holds the results of one turns-ratio measurement, keyed by H-side tap, X-side tap and phase, and
 * turns them into client views, table rows, CSV text, graphs, reports and thermal prints.
 * Initialize must accept a method of the subclass's kind before anything reads MeasurementMethod
 * or Settings. After that, SetResults or CreateNewResults supplies the document that ActualResult
 * holds, and SetResults rebuilds PhaseInfos from that document's phase configurations. The table
 * and the CSV export both go through EnumerateAllResults, which walks tap pairs from the winding
 * tap lists and joins each pair with the stored result for every phase. Error and pass/fail are
 * computed each time the results are read, from the rated ratio and Settings.MaxError, and are
 * never stored.
 */
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.Measurement.DbModels;
using Microsoft.Extensions.Logging;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Peldetix.MeasurementMethod.TurnsRatioPst
{
    /// <summary>
    /// Result provider for turns-ratio tests with tap changers on both sides; results are keyed by
    /// H-side tap, X-side tap and phase.
    /// </summary>
    /// <typeparam name="TMethod">Method model of the kind.</typeparam>
    /// <typeparam name="TResults">Results document of the kind.</typeparam>
    internal abstract class TurnsRatioResultProvider<TMethod, TResults> : TurnsRatioResultProviderBase
        where TMethod : MeasurementMethodBase, ITurnsRatioMethodModel
        where TResults : MeasurementResultBase, ITurnsRatioResultsModel, new()
    {
        /// <summary>
        /// Both Initialize and SetResults compare against this kind, and a mismatch throws
        /// ParameterException.
        /// </summary>
        protected abstract MeasurementKind OwnMeasurementKind { get; }

        /// <summary>Name part of the results document id ("trps", "tr").</summary>
        protected abstract string AbbreviateResultsName { get; }

        /// <summary>View type that lists every H-side tap against the selected X-side tap.</summary>
        protected abstract string HSideViewType { get; }

        /// <summary>View type that lists every X-side tap against the selected H-side tap.</summary>
        protected abstract string XSideViewType { get; }

        /// <summary>
        /// This is the name given to the table ResultView built in GetResults.
        /// </summary>
        protected abstract string TableViewName { get; }

        /// <summary>
        /// This is the name of the absolute voltage-ratio graph view.
        /// </summary>
        protected abstract string VoltageRatioGraphViewName { get; }

        /// <summary>
        /// This is the name of the error (relative) graph view.
        /// </summary>
        protected abstract string ErrorGraphViewName { get; }

        /// <summary>Creates the empty table data of the kind.</summary>
        protected abstract TableData CreateTableData(bool displayHSideTaps, bool displayXSideTaps, IEnumerable<TrpsTableRow> rows);

        /// <summary>
        /// It starts as an empty document, so ClearResults, GetCompletedTestCount and the
        /// enumerators work before SetResults runs. SetResults replaces this instance rather than
        /// copying into it.
        /// </summary>
        public TResults ActualResult { get; private set; } = new();

        /// <inheritdoc />
        protected TurnsRatioResultProvider(ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Gets measurement method from current measurement info.
        /// </summary>
        public TMethod MeasurementMethod => (TMethod)MeasurementInfo!.MeasurementMethod;

        /// <summary>
        /// Gets measurement method settings from current measurement method.
        /// </summary>
        private TrpsMethodSettings Settings => MeasurementMethod.Settings;

        /// <summary>
        /// Gets results from current measurement.
        /// </summary>
        public override MeasurementResultBase MeasurementResult => ActualResult;

        /// <inheritdoc />
        public override void Initialize(MeasurementInfo measurementInfo)
        {
            // Check kind.
            if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind ||
                measurementInfo.MeasurementMethod is not TMethod)
                throw new ParameterException("Wrong measurement method.");

            // Initialize base type as well.
            base.Initialize(measurementInfo);
        }

        /// <summary>
        /// Accepts only results of the own kind and type; anything else throws ParameterException
        /// before any state changes.
        /// </summary>
        public override void SetResults(MeasurementResultBase resultsBase)
        {
            // Check kind.
            if (resultsBase.Kind != OwnMeasurementKind ||
                resultsBase is not TResults results)
                throw new ParameterException("Wrong measurement results.");

            // Initialize results if they are empty.
            if (results.PhaseConfigurations.Count == 0)
            {
                // Only a document with no phase configurations is filled. One that already has any
                // keeps its stored configurations and tap counts, even if the transformer's tap
                // counts now differ.
                foreach (string phase in TransformerMethodInfo.AvailablePhases)
                    results.PhaseConfigurations[phase] = CreateTurnsRatioPhaseConfiguration(phase);

                results.HSideTapCount = TransformerMethodInfo.HSideTapCount;
                results.XSideTapCount = TransformerMethodInfo.XSideTapCount;
            }

            // Update results.
            ActualResult = results;

            // Update last test time.
            MeasurementMethod.LastTestTime ??= TrpsHelpers.GetLastResultTimestamp(ActualResult);

            // Update phase info.
            PhaseInfos = ActualResult.PhaseConfigurations.ToTurnsRatioPhaseInfos(Transformer);
        }

        /// <summary>
        /// This needs MeasurementInfo to be set by Initialize first, because it dereferences it
        /// with the null-forgiving operator. The document id combines the inspection id,
        /// AbbreviateResultsName and the given guid.
        /// </summary>
        protected override TResults CreateNewResults(Guid resultsGuid)
        {
            // Create results model.
            TResults results = new();

            // Get current datetime.
            var now = DateTimeOffset.Now;

            // Create document id for target results.
            string resultsId = CreateResultsDocumentId(MeasurementInfo!.Inspection.Id,
                                                       AbbreviateResultsName,
                                                       resultsGuid);

            // Initialize dbBase fields.
            results.InitializeDocumentBaseFields(resultsId, now, resultsGuid);

            // Fill results structure with default values.
            results.HSideTapCount = TransformerMethodInfo.HSideTapCount;
            // Unlike SetResults, the default fill here always runs, because the document is new.
            results.XSideTapCount = TransformerMethodInfo.XSideTapCount;
            foreach (string phase in TransformerMethodInfo.AvailablePhases)
                results.PhaseConfigurations[phase] = CreateTurnsRatioPhaseConfiguration(phase);

            // The new document is returned but not assigned to ActualResult.
            return results;
        }

        /// <summary>
        /// The completed count is computed from the current ActualResult.
        /// </summary>
        public override int GetCompletedTestCount() => TrpsHelpers.GetCompletedTestCount(ActualResult);

        /// <summary>
        /// Only the result dictionary is emptied. Phase configurations, tap counts, PhaseInfos and
        /// LastTestTime stay as they are.
        /// </summary>
        public override void ClearResults() => ActualResult.Results.Clear();

        /// <summary>
        /// The view type decides which side is swept. the H-side view lists every H-side tap
        /// against the selected X-side tap, the X-side view the reverse, and any other value gives
        /// just the single selected pair.
        /// </summary>
        public TrpsViewResultsDto CreateViewResults(string viewType, int hSideSelectedTapIndex, int xSideSelectedTapIndex)
        {
            // The DTO gets the provider's own PhaseInfos list object, not a copy of it.
            TrpsViewResultsDto results = new() { PhaseInfos = PhaseInfos };
            // Suppose the view type is HSideViewType, HSideTapCount is 5 and the selected X-side
            // index is 2. The pairs are then (0,2) through (4,2), giving five TapResults. Any
            // other view type gives the single pair of the selected indices. Selected indices are
            // used as given and are not checked against the tap counts.
            List<int> hSideTapIndices = viewType == HSideViewType
                ? Enumerable.Range(0, TransformerMethodInfo.HSideTapCount).ToList()
                : new() { hSideSelectedTapIndex };
            List<int> xSideTapIndices = viewType == XSideViewType
                ? Enumerable.Range(0, TransformerMethodInfo.XSideTapCount).ToList()
                : new() { xSideSelectedTapIndex };

            // The null-forgiving operators assume both windings and their tap lists exist; rated
            // voltages are then read by index from them.
            var hSideTaps = TransformerMethodInfo.HSideWinding!.Taps!;
            var xSideTaps = TransformerMethodInfo.XSideWinding!.Taps!;

            foreach (int hSideTapIndex in hSideTapIndices)
            {
                var hSideRatedVoltage = hSideTaps[hSideTapIndex].RatedVoltage;

                foreach (int xSideTapIndex in xSideTapIndices)
                {
                    var xSideRatedVoltage = xSideTaps[xSideTapIndex].RatedVoltage;

                    TrpsTapResultsDto tapResults = new()
                    {
                        HSideTapIndex = hSideTapIndex,
                        XSideTapIndex = xSideTapIndex,
                        HSideRatedVoltage = hSideRatedVoltage,
                        XSideRatedVoltage = xSideRatedVoltage,
                        RatedVoltageRatio = GetRatedVoltageRatio(hSideRatedVoltage, xSideRatedVoltage),
                    };
                    // Each pair gets one entry per available phase. A phase with no stored result
                    // gets a placeholder carrying only its indices and phase, with a null
                    // Timestamp.
                    tapResults.PhaseResults.AddRange(CreateViewPhaseResults(hSideTapIndex, xSideTapIndex));

                    results.TapResults.Add(tapResults);
                }
            }

            return results;
        }

        /// <summary>
        /// This is a lazy iterator, so nothing runs until it is enumerated. The loops run H-side
        /// taps outer and X-side taps inner, with phases innermost in PhaseInfos order. A non-null
        /// actualTaps narrows the sweep to that one pair. Cancellation is checked once per tap
        /// pair.
        /// </summary>
        public override IEnumerable<TrpsTableRow> EnumerateAllResults(bool skipEmptyResults = false, ActualTaps actualTaps = null, CancellationToken cancellationToken = default)
        {
            List<int> hSideTapIndices = actualTaps == null
                ? Enumerable.Range(0, TransformerMethodInfo.HSideTapCount).ToList()
                : new List<int>() { actualTaps.HSideTapIndex };

            List<int> xSideTapIndices = actualTaps == null
                ? Enumerable.Range(0, TransformerMethodInfo.XSideTapCount).ToList()
                : new List<int>() { actualTaps.XSideTapIndex };

            foreach (int hSideTapIndex in hSideTapIndices)
            {
                // Unlike the view DTOs, rows here follow PhaseInfos, which SetResults builds from
                // the stored phase configurations, rather than
                // TransformerMethodInfo.AvailablePhases.
                var hSideTap = TransformerMethodInfo.HSideWinding!.Taps![hSideTapIndex];

                foreach (int xSideTapIndex in xSideTapIndices)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var xSideTap = TransformerMethodInfo.XSideWinding!.Taps![xSideTapIndex];
                    // The rows of one tap pair are buffered so that the whole pair can be dropped
                    // when skipEmptyResults is set and none of its phases has a result. A pair
                    // with at least one measured phase yields every phase, including the
                    // unmeasured ones.
                    List<TrpsTableRow> rowsToYield = [];

                    foreach (PhaseInfo phaseInfo in PhaseInfos)
                    {
                        TrpsTableRow tableRow = new()
                        {
                            HSideTapIndex = hSideTapIndex,
                            XSideTapIndex = xSideTapIndex,
                            Phase = phaseInfo.Phase,
                            HSideTapLabel = hSideTap.Label,
                            HSideRatedVoltage = hSideTap.RatedVoltage,
                            HSideConnection = phaseInfo.HSideConnection,
                            XSideTapLabel = xSideTap.Label,
                            XSideRatedVoltage = xSideTap.RatedVoltage,
                            XSideConnection = phaseInfo.XSideConnection,
                            RatedVoltageRatio = GetRatedVoltageRatio(hSideTap.RatedVoltage, xSideTap.RatedVoltage),
                        };

                        // The key is built the same way as in CreateViewPhaseResults, so the table
                        // and the view find the same stored result.
                        string resultKey = TrpsResult.CreateTapsAndPhaseKey(hSideTapIndex, xSideTapIndex, phaseInfo.Phase);
                        if (ActualResult.Results.TryGetValue(resultKey, out TrpsResult? result))
                        {
                            tableRow.Timestamp = result!.Timestamp;
                            tableRow.ITest = result.ITest;
                            tableRow.VoltageRatio = result.VoltageRatio;
                            tableRow.Angle = result.Angle;
                            // Error is the measured ratio against the rated ratio from the tap
                            // table, and TestPassed compares that error with Settings.MaxError. A
                            // row without a stored result leaves all these fields unset.
                            tableRow.Error = TrpsHelpers.GetError(result.VoltageRatio, tableRow.RatedVoltageRatio);
                            tableRow.TestPassed = TrpsHelpers.GetTestPassed(tableRow.Error, Settings.MaxError);
                        }

                        rowsToYield.Add(tableRow);
                    }

                    // Skip empty rows if requested
                    if (skipEmptyResults && !rowsToYield.Any(x => x.Timestamp != null))
                        continue;

                    // Rows are yielded only after the whole pair has been built and checked.
                    foreach (var row in rowsToYield)
                        yield return row;
                }
            }
        }

        /// <summary>
        /// This reads both rated voltages from the winding tap lists and hands them to the voltage
        /// overload. An out-of-range index fails at that lookup.
        /// </summary>
        public override double? GetRatedVoltageRatio(int hSideTapIndex, int xSideTapIndex) => GetRatedVoltageRatio(
            hSideRatedVoltage: TransformerMethodInfo.HSideWinding!.Taps![hSideTapIndex].RatedVoltage,
            xSideRatedVoltage: TransformerMethodInfo.XSideWinding!.Taps![xSideTapIndex].RatedVoltage
        );

        /// <summary>
        /// The rated ratio also depends on the transformer's TrafoCombination and VectorGroup, not
        /// only on the two voltages.
        /// </summary>
        public double? GetRatedVoltageRatio(double? hSideRatedVoltage, double? xSideRatedVoltage) => TrpsHelpers.GetRatedVoltageRatio(
            trafoCombination: TransformerMethodInfo.TrafoCombination!,
            vectorGroup: TransformerMethodInfo.VectorGroup!,
            hSideRatedVoltage: hSideRatedVoltage,
            xSideRatedVoltage: xSideRatedVoltage);

        /// <summary>
        /// Three views are returned in a fixed order: voltage-ratio graph, error graph, then table.
        /// Their data is produced only when each view's Generate is called.
        /// </summary>
        public override ResultViews GetResults()
        {
            ResultViews results = new()
            {
                Views =
                {
                    GetVoltageRatioGraphView(),
                    GetErrorGraphView(),
                    GetTableView(),
                }
            };

            return results;
        }

        private ResultView GetTableView()
        {
            var tableView = new ResultView(TableViewName, false);
            // The closure fills TableData when it is invoked, from ActualResult as it stands at
            // that moment. A side's tap flag is true only when that side has more than one tap;
            // with one H-side tap and five X-side taps it passes false, true.
            tableView.Generate = (cancellationToken) =>
            {
                tableView.TableData = CreateTableData(
                    TransformerMethodInfo.HSideTapCount > 1,
                    TransformerMethodInfo.XSideTapCount > 1,
                    EnumerateAllResults(cancellationToken: cancellationToken));
            };

            return tableView;
        }

        private ResultView GetVoltageRatioGraphView()
        {
            var graphView = new ResultView(VoltageRatioGraphViewName, true);
            graphView.Generate = (cancellationToken) =>
            {
                // The graph is built from this provider when Generate runs.
                graphView.GraphData = TrpsGraph.CreateAbsoluteGraphData(this, false, cancellationToken);
            };

            return graphView;
        }

        private ResultView GetErrorGraphView()
        {
            var graphView = new ResultView(ErrorGraphViewName, true);
            graphView.Generate = (cancellationToken) =>
            {
                graphView.GraphData = TrpsGraph.CreateRelativeGraphData(this, false, cancellationToken);
            };

            return graphView;
        }

        /// <summary>
        /// There is one DTO per available phase, in AvailablePhases order, for the given tap pair.
        /// </summary>
        private IEnumerable<TrpsMeasurementResultDto> CreateViewPhaseResults(int hSideTapIndex, int xSideTapIndex)
        {
            foreach (string phase in TransformerMethodInfo.AvailablePhases)
            {
                string resultKey = TrpsResult.CreateTapsAndPhaseKey(hSideTapIndex, xSideTapIndex, phase);
                if (ActualResult.Results.TryGetValue(resultKey, out TrpsResult? result))
                    yield return ConvertTurnsRatioResult(result!);
                else
                    yield return new TrpsMeasurementResultDto
                    {
                        HSideTapIndex = hSideTapIndex,
                        XSideTapIndex = xSideTapIndex,
                        Phase = phase,
                    };
            }
        }

        /// <summary>
        /// This copies the stored fields and derives Error and TestPassed the same way the table
        /// rows do.
        /// </summary>
        private TrpsMeasurementResultDto ConvertTurnsRatioResult(TrpsResult result)
        {
            TrpsMeasurementResultDto converted = new()
            {
                Timestamp = result.Timestamp,
                HSideTapIndex = result.HSideTapIndex,
                XSideTapIndex = result.XSideTapIndex,
                Phase = result.Phase,
                ITest = result.ITest,
                VoltageRatio = result.VoltageRatio,
                Angle = result.Angle,
            };

            // Uses the result's own tap indices, so a stored result whose taps no longer exist in
            // the winding throws here. Named arguments bind the tap-index form, not the
            // rated-voltage one.
            double? ratedVoltageRatio = GetRatedVoltageRatio(hSideTapIndex: result.HSideTapIndex, xSideTapIndex: result.XSideTapIndex);

            converted.Error = TrpsHelpers.GetError(result.VoltageRatio, ratedVoltageRatio);
            // A null error from GetError is passed straight to GetTestPassed along with
            // Settings.MaxError.
            converted.TestPassed = TrpsHelpers.GetTestPassed(converted.Error, Settings.MaxError);

            return converted;
        }

        #region Overrides

        protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
        {
            // The base header is written first; the turns-ratio lines follow it.
            base.CsvWriteInspectionHeader(writer, csvSeparator);

            // One header line is written per PhaseInfo, with the value as "H-side
            // connection/X-side connection".
            foreach (var phaseInfo in PhaseInfos)
                CsvWriteHeaderLine(writer, csvSeparator, $"Connection {phaseInfo.Phase}", $"{phaseInfo.HSideConnection}/{phaseInfo.XSideConnection}");
            CsvWriteHeaderLine(writer, csvSeparator, "Test Voltage [V]", Settings.Voltage.DoubleToString());
            // MaxError is written through PercentToString, to match the [%] unit in its label.
            CsvWriteHeaderLine(writer, csvSeparator, "Max. Error [%]", Settings.MaxError.PercentToString());
            CsvWriteHeaderLine(writer, csvSeparator, "Phase Shifting [°]", TransformerMethodInfo.PhaseShift.DoubleToString());

        }

        /// <summary>
        /// The order is the base results block, then one header line, then one line per tap pair
        /// and phase.
        /// </summary>
        protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
        {
            base.CsvWriteResults(writer, csvSeparator);

            // Column headers name each side by its winding index short string rather than "H" or
            // "X".
            var hSideWindingLabel = TransformerMethodInfo.HSideWindingIndex.WindingIndexToShortString();
            var xSideWindingLabel = TransformerMethodInfo.XSideWindingIndex.WindingIndexToShortString();

            string[] headers =
            [
                $"Tap {hSideWindingLabel}",
                        $"U {hSideWindingLabel} [V]",
                        $"Tap {xSideWindingLabel}",
                        $"U {xSideWindingLabel} [V]",
                        "Phase",
                        "Rated VR",
                        "VR",
                        "Error [%]",
                        "ITest [A]",
                        "Angle [°]",
                        "Passed"
            ];

            // The header row has eleven cells, and each data row below must keep the same order
            // and count.
            CsvWriteTableLine(writer, csvSeparator, headers);

            // The default arguments mean every tap pair is written, including unmeasured ones,
            // with no cancellation.
            var data = EnumerateAllResults();
            foreach (var row in data)
            {
                List<string?> columns = [
                    row.HSideTapLabel,
                    row.HSideRatedVoltage.DoubleToString(),
                    row.XSideTapLabel,
                    row.XSideRatedVoltage.DoubleToString(),
                    row.Phase,
                    row.RatedVoltageRatio.DoubleToString(),
                    row.VoltageRatio.DoubleToString(),
                    row.Error.PercentToString(),
                    row.ITest.DoubleToString(),
                    row.Angle.DoubleToString(),
                    row.TestPassed.BooleanToString()
                ];

                // Each row's values are formatted by type: doubles, percent for Error, and a
                // boolean string for Passed.
                CsvWriteTableLine(writer, csvSeparator, columns);
            }
        }

        /// <summary>
        /// The timestamp comes from the current ActualResult, not from
        /// MeasurementMethod.LastTestTime.
        /// </summary>
        public override DateTimeOffset? GetLastResultTimestamp() => TrpsHelpers.GetLastResultTimestamp(ActualResult);

        /// <summary>
        /// This exposes the live result dictionary of ActualResult, so callers see changes made
        /// through it.
        /// </summary>
        public override Dictionary<string, TrpsResult> TapResults => ActualResult.Results;

        public override TrpsMethodSettings MethodSettings => Settings;

        /// <summary>
        /// The report reads its data from this provider, together with the given winding infos.
        /// </summary>
        public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos)
        {
            return new TrpsReport(this, windingInfos);
        }

        /// <summary>
        /// The base print entry runs the overload with no view parameters.
        /// </summary>
        public override void ThermalPrint(Device.Driver.Lib.Printer.IPrinter printer, ThermalPrintParameters printParameters)
        {
            ThermalPrint(printer, printParameters, null);
        }

        /// <summary>
        /// PrintingThermalTrps does the printing, using this provider as its data source.
        /// </summary>
        public void ThermalPrint(Device.Driver.Lib.Printer.IPrinter printer, ThermalPrintParameters printParameters, TrpsPrintViewParameters? viewParameters)
        {
            PrintingThermalTrps printing = new(
                printer,
                this,
                printParameters,
                viewParameters);

            printing.Print();
        }

        #endregion Overrides
    }
}
