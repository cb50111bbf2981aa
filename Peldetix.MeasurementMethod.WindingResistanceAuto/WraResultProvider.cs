/*
 * Results document, table views, CSV and report of the auto-transformer winding resistance test.
 * The readings of one measured pair of winding parts form one group.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceAuto.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceAuto.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject.AutoTransformer;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto
{
    /// <summary>
    /// Holds the WRA results document and derives everything shown from it. Table views, CSV rows
    /// and the report all go through EnumerateResults. That method combines the stored readings
    /// with each group's phase terminal configuration and with resistances corrected to the
    /// reference temperature.
    /// </summary>
    internal class WraResultProvider : TransformerResultProviderBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.WRA;
        /// <summary>
        /// Built on first use and then cached.
        /// </summary>
        private WRConverterRrefBase? _resistanceConverter;

        public WraResultProvider(ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Starts as an empty model and is replaced only by SetResults.
        /// </summary>
        public WraResultsModel ActualResult { get; private set; } = new();

        public override MeasurementResultBase MeasurementResult => ActualResult;

        public WraMethodModel MeasurementMethod => (WraMethodModel)MeasurementInfo.MeasurementMethod;

        /// <summary>
        /// The cast holds after Initialize, which rejects any other method info.
        /// </summary>
        public AutoTransformerMethodInfo AutoMethodInfo => (AutoTransformerMethodInfo)TransformerMethodInfo;

        /// <summary>
        /// Both parts belong to the one auto-transformer winding, so the H winding's coefficient is
        /// used.
        /// </summary>
        public WRConverterRrefBase ResistanceConverter =>
            _resistanceConverter ??= WindingResistanceHelpers.CreateResistanceConverter(TransformerMethodInfo.HSideWinding.TemperatureCoefficient, Transformer.ReferenceTemperature);

        public override void Initialize(MeasurementInfo measurementInfo)
        {
            // The three checks guard the casts in MeasurementMethod and AutoMethodInfo.
            if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || measurementInfo.MeasurementMethod is not WraMethodModel
                || measurementInfo.TestObjectMethodInfo is not AutoTransformerMethodInfo)
            {
                throw new ParameterException("Wrong measurement method.");
            }

            base.Initialize(measurementInfo);
        }

        public override void SetResults(MeasurementResultBase resultsBase)
        {
            // Results of another kind or type are rejected before the current document is
            // replaced.
            if (resultsBase.Kind != OwnMeasurementKind || resultsBase is not WraResultsModel results)
            {
                throw new ParameterException("Wrong measurement results.");
            }

            ActualResult = results;
            // The method's last test time is filled from the loaded readings only when it is not
            // set yet.
            MeasurementMethod.LastTestTime ??= GetLastResultTimestamp();
        }

        protected override WraResultsModel CreateNewResults(Guid resultsGuid)
        {
            var results = new WraResultsModel();
            // The document id is built from the inspection id, the wra abbreviation and the new
            // guid, and the tap counts of both sides are recorded with the results.
            string documentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, WraHelpers.AbbreviateResultsName, resultsGuid);
            results.InitializeDocumentBaseFields(documentId, DateTimeOffset.Now, resultsGuid);
            results.HSideTapCount = TransformerMethodInfo.HSideTapCount;
            results.XSideTapCount = TransformerMethodInfo.XSideTapCount;
            return results;
        }

        /// <summary>
        /// Groups and their terminal configurations stay; only the readings are removed.
        /// </summary>
        public override void ClearResults()
        {
            foreach (var results in ActualResult.MeasureResults.Values)
            {
                results.Results.Clear();
            }
        }

        /// <summary>
        /// Counts readings that have a timestamp across all groups.
        /// </summary>
        public override int GetCompletedTestCount() => WraHelpers.GetCompletedTestCount(ActualResult);

        /// <summary>
        /// The latest timestamp across all groups, or null when there are no readings or none has a
        /// timestamp.
        /// </summary>
        public override DateTimeOffset? GetLastResultTimestamp() => WraHelpers.GetLastResultTimestamp(ActualResult);

        /// <summary>
        /// The group of the measure, created on first use with the terminals of every phase taken
        /// from the auto-transformer's terminal table.
        /// </summary>
        public WraResults GetOrCreateMeasureResults(AutoMeasure measure)
        {
            // Groups are keyed by the enum name of the measure, so each combination of parts has
            // at most one group.
            string key = measure.ToString();
            if (!ActualResult.MeasureResults.TryGetValue(key, out var results))
            {
                // The tap changer side and tap count are fixed when the group is created, using
                // the rule in WraHelpers.
                var tapChanger = WraHelpers.GetTapChangerSide(TransformerMethodInfo);
                var connection = AutoWindingResistanceHelpers.GetConnection(measure);
                // Holds one phase configuration per available phase, with the energized and
                // measured terminals for that phase and combination of parts.
                results = new WraResults
                {
                    Name = key,
                    TapChanger = tapChanger,
                    TapCount = WraHelpers.GetTapCount(TransformerMethodInfo, tapChanger),
                    WindingPart1 = AutoWindingResistanceHelpers.GetWindingPart1(measure),
                    WindingPart2 = AutoWindingResistanceHelpers.GetWindingPart2(measure),
                    PhaseConfigurations = TransformerMethodInfo.AvailablePhases.Select(phase => AutoMethodInfo.CreateAutoPhaseConfiguration(connection, phase, measure)).ToList()
                };
                ActualResult.MeasureResults[key] = results;
            }

            return results;
        }

        /// <summary>
        /// One row per tap and phase; with skipEmptyResults, only measured ones.
        /// </summary>
        public IEnumerable<WraTableRow> EnumerateResults(WraResults results, bool skipEmptyResults = false)
        {
            // Tap labels come from the winding on the group's tap changer side.
            var winding = results.TapChanger == TapChangerSide.HSide ? TransformerMethodInfo.HSideWinding : TransformerMethodInfo.XSideWinding;
            // Rows are ordered by tap first and then by phase. For example, 3 taps and 3 phases
            // give 9 rows, starting with the three phases of tap 0. A missing reading gives a row
            // with only the tap and phase set.
            for (int tapIndex = 0; tapIndex < results.TapCount; tapIndex++)
            {
                foreach (var phaseConfiguration in results.PhaseConfigurations)
                {
                    bool exists = results.Results.TryGetValue(WraResult.CreateKey(tapIndex, phaseConfiguration.Phase), out var result);
                    if (!exists && skipEmptyResults)
                    {
                        continue;
                    }

                    var row = exists ? new WraTableRow(result!) : new WraTableRow { TapIndex = tapIndex, Phase = phaseConfiguration.Phase };
                    // A tap index beyond the winding's tap list gets an empty label.
                    row.TapLabel = tapIndex < winding.Taps.Length ? winding.Taps[tapIndex].Label : string.Empty;
                    row.EnergizedTerminals = phaseConfiguration.EnergizedTerminals;
                    row.MeasuredPart1Terminals = phaseConfiguration.MeasuredPart1Terminals;
                    row.MeasuredPart2Terminals = phaseConfiguration.MeasuredPart2Terminals;
                    // Corrected values are computed each time the rows are enumerated, from the
                    // reading's own calculated temperature.
                    row.CorrectedResistancePart1 = CalculateCorrectedResistance(row.ActualResistancePart1, row.CalculatedTemperature);
                    row.CorrectedResistancePart2 = CalculateCorrectedResistance(row.ActualResistancePart2, row.CalculatedTemperature);
                    yield return row;
                }
            }
        }

        /// <summary>
        /// Null unless both the resistance and the winding temperature are known.
        /// </summary>
        public double? CalculateCorrectedResistance(double? resistance, double? temperature)
        {
            // A NaN temperature counts as unknown, so such a reading gives null rather than NaN.
            if (!resistance.HasValue || !temperature.HasValue || double.IsNaN(temperature.Value))
            {
                return null;
            }

            return ResistanceConverter.Convert(resistance.Value, temperature.Value);
        }

        public override ResultViews GetResults()
        {
            var views = new ResultViews();
            foreach (var results in ActualResult.MeasureResults.Values)
            {
                // One table view per group, with parameters that name the parts and the tap
                // changer side.
                var tableView = new ResultView("WRA-Table", false);
                tableView.Parameters[WraParameterKeys.ResultViewWindingPartParameter] = results.Name;
                tableView.Parameters[WraParameterKeys.ResultViewTapChangerParameter] = results.TapChanger.ToString();
                // The table is built only when Generate is invoked, and it reads the group's
                // readings at that moment, not when the view list is made.
                tableView.Generate = cancellationToken =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Taps are shown only when the group has more than one tap.
                    var tableData = new WraTableData
                    {
                        Name = results.Name,
                        WindingPart1 = results.WindingPart1,
                        WindingPart2 = results.WindingPart2,
                        DisplayTaps = results.TapCount > 1
                    };
                    tableData.Rows.AddRange(EnumerateResults(results));
                    tableView.TableData = tableData;
                };
                views.Views.Add(tableView);
            }

            return views;
        }

        /// <summary>
        /// The report creator reads its results through this provider when its model is created.
        /// </summary>
        public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos) => new WraReport(this, windingInfos);

        protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
        {
            // The base content is written first, then one header line, then one line per row of
            // every group, empty rows included.
            base.CsvWriteResults(writer, csvSeparator);

            // The header has twelve columns, matching the twelve values written for each row, and
            // the temperature header carries the unit from FormatHelpers.
            CsvWriteTableLine(writer, csvSeparator, new[] { "Parts", "Tap", "Phase", "Energized", "Part 1", "R1 Meas. [Ω]", "R1 Corr. [Ω]", "Part 2", "R2 Meas. [Ω]", "R2 Corr. [Ω]", "TAvg [" + FormatHelpers.TemperatureUnit + "]", "ITest [A]" });
            foreach (var results in ActualResult.MeasureResults.Values)
            {
                foreach (var row in EnumerateResults(results))
                {
                    CsvWriteTableLine(writer, csvSeparator, new[]
                    {
                        results.Name,
                        row.TapLabel,
                        row.Phase,
                        row.EnergizedTerminals,
                        row.MeasuredPart1Terminals,
                        FormatHelpers.DoubleToString(row.ActualResistancePart1),
                        FormatHelpers.DoubleToString(row.CorrectedResistancePart1),
                        row.MeasuredPart2Terminals,
                        FormatHelpers.DoubleToString(row.ActualResistancePart2),
                        FormatHelpers.DoubleToString(row.CorrectedResistancePart2),
                        FormatHelpers.TemperatureToString(row.CalculatedTemperature),
                        FormatHelpers.DoubleToString(row.ITest)
                    });
                }
            }
        }
    }
}
