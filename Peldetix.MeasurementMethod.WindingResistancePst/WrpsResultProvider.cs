/*
 * Results document, table views, CSV and report of the phase-shifting transformer winding
 * resistance test. Each winding pair keeps a side result of the winding resistance test.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.MeasurementMethod.WindingResistancePst.DbModels;
using Peldetix.MeasurementMethod.WindingResistancePst.Dtos;
using Peldetix.MeasurementMethod.WindingResistancePst.Report;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.WindingResistancePst
{
    /// <summary>
    /// Holds the current results document and derives everything shown from it: tables per pair,
    /// CSV lines and the report all go through EnumerateResults, which joins stored readings with
    /// the pair's phase layout and the winding's taps. Initialize must run first, as the
    /// converters, alternatives and method document read MeasurementInfo and TransformerMethodInfo.
    /// </summary>
    internal class WrpsResultProvider : TransformerResultProviderBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.WrpsResistance;
        /// <summary>
        /// Created on first use and then kept, so a converter reflects the winding coefficient and
        /// reference temperature at that moment.
        /// </summary>
        private WRConverterRrefBase? _hSideResistanceConverter;
        private WRConverterRrefBase? _xSideResistanceConverter;

        public WrpsResultProvider(ILogger logger) : base(logger)
        {
        }

        public WrpsResultsModel ActualResult { get; private set; } = new();

        public override MeasurementResultBase MeasurementResult => ActualResult;

        public WrpsMethodModel MeasurementMethod => (WrpsMethodModel)MeasurementInfo.MeasurementMethod;

        /// <summary>
        /// Computed anew on each access from the windings' neutral flags, e.g. PST_RH_PP, PST_RX_PP
        /// and PST_RHX when neither side has a neutral.
        /// </summary>
        public List<Transformer.ePPPN> ConnectionAlternatives => WrpsHelpers.GetConnectionAlternatives(TransformerMethodInfo);

        public WRConverterRrefBase HSideResistanceConverter =>
            _hSideResistanceConverter ??= WindingResistanceHelpers.CreateResistanceConverter(TransformerMethodInfo.HSideWinding.TemperatureCoefficient, Transformer.ReferenceTemperature);

        public WRConverterRrefBase XSideResistanceConverter =>
            _xSideResistanceConverter ??= WindingResistanceHelpers.CreateResistanceConverter(TransformerMethodInfo.XSideWinding.TemperatureCoefficient, Transformer.ReferenceTemperature);

        public override void Initialize(MeasurementInfo measurementInfo)
        {
            // Rejects any other kind or model type before the base class stores the measurement
            // info.
            if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || measurementInfo.MeasurementMethod is not WrpsMethodModel)
            {
                throw new ParameterException("Wrong measurement method.");
            }

            base.Initialize(measurementInfo);
        }

        public override void SetResults(MeasurementResultBase resultsBase)
        {
            if (resultsBase.Kind != OwnMeasurementKind || resultsBase is not WrpsResultsModel results)
            {
                throw new ParameterException("Wrong measurement results.");
            }

            ActualResult = results;
            // The method's last test time is taken from the loaded readings only when it is not
            // yet set.
            MeasurementMethod.LastTestTime ??= GetLastResultTimestamp();
            // A loaded document gets empty entries for pairs it lacks; existing entries, including
            // pairs no longer among the alternatives, are kept.
            AddMissingSideResults(ActualResult);
        }

        protected override WrpsResultsModel CreateNewResults(Guid resultsGuid)
        {
            var results = new WrpsResultsModel();
            // The document id combines the inspection id, the wrps abbreviation and the results
            // GUID.
            string documentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, WrpsHelpers.AbbreviateResultsName, resultsGuid);
            results.InitializeDocumentBaseFields(documentId, DateTimeOffset.Now, resultsGuid);
            results.HSideTapCount = TransformerMethodInfo.HSideTapCount;
            results.XSideTapCount = TransformerMethodInfo.XSideTapCount;
            AddMissingSideResults(results);
            return results;
        }

        /// <summary>
        /// Both dictionaries get an entry per current pair under the same key, and a side result's
        /// SideConnection and PhaseConfigurationKey point back to that key. RHX is filed as H side,
        /// so its readings use H-side tap indices.
        /// </summary>
        private void AddMissingSideResults(WrpsResultsModel results)
        {
            foreach (var connection in ConnectionAlternatives)
            {
                var key = WrpsResultKey.CreateKey(connection);
                if (!results.AllPhaseConfigurations.ContainsKey(key))
                {
                    results.AllPhaseConfigurations[key] = CreateWindingResistancePhaseConfigurations(connection);
                }

                if (!results.SideResults.ContainsKey(key))
                {
                    results.SideResults[key] = new WrResultsSide
                    {
                        IsHSide = WrpsHelpers.IsHSide(WrpsHelpers.ConvertConnectionToWrMeasure(connection)),
                        SideConnection = key,
                        PhaseConfigurationKey = key
                    };
                }
            }
        }

        /// <summary>
        /// Only readings are removed; side entries and phase configurations stay, so each pair
        /// keeps its table rows afterwards.
        /// </summary>
        public override void ClearResults()
        {
            foreach (var side in ActualResult.SideResults.Values)
            {
                side.Results.Clear();
            }
        }

        public override int GetCompletedTestCount() => WrpsHelpers.GetCompletedTestCount(ActualResult);

        public override DateTimeOffset? GetLastResultTimestamp() => WrpsHelpers.GetLastResultTimestamp(ActualResult);

        public WrResultsSide? GetSideResults(Transformer.ePPPN connection)
        {
            return ActualResult.SideResults.TryGetValue(WrpsResultKey.CreateKey(connection), out var side) ? side : null;
        }

        /// <summary>
        /// The source-to-load pair spans both windings and is corrected with the mean of both
        /// coefficients' corrections.
        /// </summary>
        public double CalculateCorrectedResistance(Transformer.ePPPN connection, double resistance, double temperature)
        {
            // Example: if the H-side converter gives 1.020 Ω and the X-side one 1.040 Ω for a
            // reading, RHX reports 1.030 Ω.
            return WrpsHelpers.ConvertConnectionToWrMeasure(connection) switch
            {
                WrMeasure.RH => HSideResistanceConverter.Convert(resistance, temperature),
                WrMeasure.RX => XSideResistanceConverter.Convert(resistance, temperature),
                _ => (HSideResistanceConverter.Convert(resistance, temperature) + XSideResistanceConverter.Convert(resistance, temperature)) / 2.0
            };
        }

        /// <summary>
        /// One row per tap and phase of the pair, with the deviation of each phase from the mean of
        /// its tap.
        /// </summary>
        public IEnumerable<WrTableRow> EnumerateResults(Transformer.ePPPN connection, bool skipEmptyResults = false)
        {
            // A pair without side results yields no rows at all.
            var side = GetSideResults(connection);
            if (side == null)
            {
                yield break;
            }

            var key = WrpsResultKey.CreateKey(connection);
            // RHX counts as H side, so it uses the H winding's taps, index and tap count.
            var winding = side.IsHSide ? TransformerMethodInfo.HSideWinding : TransformerMethodInfo.XSideWinding;
            int windingIndex = side.IsHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
            int tapCount = side.IsHSide ? TransformerMethodInfo.HSideTapCount : TransformerMethodInfo.XSideTapCount;
            // The stored phase layout of the pair, passed through
            // ToNormalizedWindingResistancePhaseInfos with the transformer, gives the row order
            // and each row's phase and connection.
            var phaseInfos = ActualResult.AllPhaseConfigurations[key].ToNormalizedWindingResistancePhaseInfos(Transformer);
            double maximumDeviation = MeasurementMethod.Settings.MaximumDeviation;

            // Rows are built tap by tap so deviations compare only the phases of one tap. Example:
            // three taps and three phases give nine rows; with skipEmptyResults and only tap 0
            // measured, three.
            for (int tapIndex = 0; tapIndex < tapCount; tapIndex++)
            {
                var rows = new List<WrTableRow>();
                foreach (var phaseInfo in phaseInfos)
                {
                    var row = new WrTableRow
                    {
                        WindingIndex = windingIndex,
                        TapIndex = tapIndex,
                        TapLabel = winding.Taps[tapIndex].Label,
                        Phase = phaseInfo.Phase,
                        Connection = side.IsHSide ? phaseInfo.HSideConnection : phaseInfo.XSideConnection,
                        ConnectionText = key
                    };

                    // Readings are looked up by tap index and phase; a missing one leaves the
                    // row's measured fields unset.
                    if (side.Results.TryGetValue(WrResult.CreateKey(tapIndex, phaseInfo.Phase), out var result))
                    {
                        row.Timestamp = result.Timestamp;
                        row.ITest = result.ITest;
                        row.ActualResistance = result.ActualResistance;
                        row.CalculatedTemperature = result.CalculatedTemperature;
                        row.Temperatures = result.Temperatures.ToArray();
                        // Corrected resistance is computed on each read from the stored resistance
                        // and temperature, not stored.
                        row.CorrectedResistance = CalculateCorrectedResistance(connection, result.ActualResistance, result.CalculatedTemperature);
                    }

                    rows.Add(row);
                }

                // A tap with no timestamped reading gets no deviations and no pass flags.
                bool anyResult = rows.Any(x => x.Timestamp != null);
                if (anyResult)
                {
                    foreach (var row in rows)
                    {
                        // Each phase's deviation is taken against all phases of the same tap;
                        // unmeasured phases enter that set as NaN.
                        row.ActualPhDeviation = ResultsHelper.CalculateDeviation(rows.Select(x => x.ActualResistance.GetValueOrDefault(double.NaN)), row.ActualResistance);
                        row.ActualPhDeviationPassed = ResultsHelper.GetDeviationPassed(row.ActualPhDeviation, maximumDeviation);
                        row.CorrectedPhDeviation = ResultsHelper.CalculateDeviation(rows.Select(x => x.CorrectedResistance.GetValueOrDefault(double.NaN)), row.CorrectedResistance);
                        row.CorrectedPhDeviationPassed = ResultsHelper.GetDeviationPassed(row.CorrectedPhDeviation, maximumDeviation);
                    }
                }

                // Unmeasured taps are yielded only when skipEmptyResults is false.
                if (anyResult || !skipEmptyResults)
                {
                    foreach (var row in rows)
                    {
                        yield return row;
                    }
                }
            }
        }

        /// <summary>
        /// One table view per pair, tagged with the pair name; the table itself is built only when
        /// the view's Generate delegate runs, from the readings at that time.
        /// </summary>
        public override ResultViews GetResults()
        {
            var views = new ResultViews();
            foreach (var connection in ConnectionAlternatives)
            {
                var tableView = new ResultView("WRPS-Table", false);
                tableView.Parameters["connection"] = connection.ToString();
                // Each delegate captures its own loop connection.
                tableView.Generate = cancellationToken =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var side = GetSideResults(connection);
                    // The tap column is shown only when the pair's side has more than one tap.
                    var tableData = new WrpsTableData
                    {
                        Connection = connection.ToString(),
                        DisplayTaps = side != null && (side.IsHSide ? TransformerMethodInfo.HSideTapCount : TransformerMethodInfo.XSideTapCount) > 1
                    };
                    tableData.Rows.AddRange(EnumerateResults(connection));
                    tableView.TableData = tableData;
                };
                views.Views.Add(tableView);
            }

            return views;
        }

        public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos) => new WrpsReport(this, windingInfos);

        protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
        {
            // Base output is written before the result table.
            base.CsvWriteResults(writer, csvSeparator);

            // One header row, then each row of each pair in alternative order, measured or not,
            // since EnumerateResults is called without skipping.
            CsvWriteTableLine(writer, csvSeparator, new[] { "Pair", "Tap", "Phase", "Connection", "RMeas [Ω]", "RCorr [Ω]", "TAvg [" + FormatHelpers.TemperatureUnit + "]", "ITest [A]", "DevMeas. [%]", "DevCorr. [%]" });
            foreach (var connection in ConnectionAlternatives)
            {
                foreach (var row in EnumerateResults(connection))
                {
                    CsvWriteTableLine(writer, csvSeparator, new[]
                    {
                        row.ConnectionText,
                        row.TapLabel,
                        row.Phase,
                        row.Connection,
                        FormatHelpers.DoubleToString(row.ActualResistance),
                        FormatHelpers.DoubleToString(row.CorrectedResistance),
                        FormatHelpers.TemperatureToString(row.CalculatedTemperature),
                        FormatHelpers.DoubleToString(row.ITest),
                        FormatHelpers.PercentToString(row.ActualPhDeviation),
                        FormatHelpers.PercentToString(row.CorrectedPhDeviation)
                    });
                }
            }
        }
    }
}
