/*
 * Turns stored winding resistance measurements for a transformer into views, table rows, thermal
 * prints, reports and CSV output. Initialize checks the method kind and collects the allowed
 * result keys. SetResults or CreateNewResults then builds the per-side result containers from
 * those keys. SetResults also fills missing phase configurations and caches normalized phase infos
 * per connection name. The view, table, graph and CSV paths share one step: each reads a side's
 * raw results, adds a temperature-corrected resistance from a per-side converter, and computes
 * phase-to-phase deviations within each tap against the configured maximum deviation.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject.DbModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldetix.MeasurementMethod.WindingResistance
{
    internal class WrResultProvider : TransformerResultProviderBase
    {
        /// <summary>
        /// The kind checked against both the method model in Initialize and the result model in
        /// SetResults, so neither accepts data from another measurement kind.
        /// </summary>
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.WindingResistance;
        /// <summary>
        /// Cached converters, one per winding side, created on first use by the matching property
        /// below and reused after that.
        /// </summary>
        private WRConverterRrefBase _hSideResistanceConverter;
        private WRConverterRrefBase _xSideResistanceConverter;
        /// <summary>
        /// Keyed by connection name (the ePPPN value's ToString), as in AllPhaseConfigurations. In
        /// the shown code only SetResults fills it, so the lookups below rely on SetResults having
        /// run first.
        /// </summary>
        private Dictionary<string, List<PhaseInfo>> NormalizedPhaseInfos { get; } = new Dictionary<string, List<PhaseInfo>>();
        /// <summary>
        /// Filled once in Initialize. It decides which side results CreateNewResults creates and
        /// which ones SetResults adds when missing.
        /// </summary>
        private List<WrResultKey> AllowedResultKeys { get; } = new List<WrResultKey>();
        /// <summary>
        /// Starts as an empty model so the accessors have an object before SetResults replaces it.
        /// All lookups in this class read from whichever model is current.
        /// </summary>
        public WrResultsModelV3 ActualResult { get; private set; } = new WrResultsModelV3();

        public WrResultProvider(ILogger logger)
            : base(logger)
        {
        }

        public WrMethodModel MeasurementMethod
        {
            // The cast cannot fail after Initialize, because Initialize rejects any method that is
            // not a WrMethodModel.
            get { return (WrMethodModel)MeasurementInfo.MeasurementMethod; }
        }
        
        public bool AreTemperaturesEnabled
        {
            get { return WrHelpers.AreTemperaturesEnabled(Settings); }
        }

        public override MeasurementResultBase MeasurementResult
        {
            get { return ActualResult; }
        }

        public WRConverterRrefBase HSideResistanceConverter
        {
            // Built lazily from the H-side winding's temperature coefficient and the transformer's
            // reference temperature. Later calls return the same instance, so changes to those
            // values after the first use are not picked up.
            get { return _hSideResistanceConverter ?? (_hSideResistanceConverter = WindingResistanceHelpers.CreateResistanceConverter(TransformerMethodInfo.HSideWinding.TemperatureCoefficient, Transformer.ReferenceTemperature)); }
        }

        public WRConverterRrefBase XSideResistanceConverter
        {
            // Same lazy caching as the H side, but uses the X-side winding's temperature
            // coefficient.
            get { return _xSideResistanceConverter ?? (_xSideResistanceConverter = WindingResistanceHelpers.CreateResistanceConverter(TransformerMethodInfo.XSideWinding.TemperatureCoefficient, Transformer.ReferenceTemperature)); }
        }

        private WrMethodSettings Settings
        {
            get { return MeasurementMethod.Settings; }
        }

        public override void Initialize(MeasurementInfo measurementInfo)
        {
            // Both the kind and the concrete type must match. A model with the right kind but
            // another class is rejected too, since the MeasurementMethod property casts to
            // WrMethodModel.
            if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || !(measurementInfo.MeasurementMethod is WrMethodModel))
            {
                throw new ParameterException("Wrong measurement method.");
            }

            // Base initialization runs before the keys are collected, because GetAllowedResultKeys
            // reads the winding data from TransformerMethodInfo.
            base.Initialize(measurementInfo);

            AllowedResultKeys.AddRange(GetAllowedResultKeys());
        }

        private IEnumerable<WrResultKey> GetAllowedResultKeys()
        {
            // Yields two to four keys. Phase-phase keys are always present for both sides, and
            // phase-neutral keys are added only for a side whose winding has a neutral. For
            // example, if only the H side has a neutral, the keys are HSidePhasePhase,
            // HSidePhaseNeutral and XSidePhasePhase.
            yield return WrResultKey.HSidePhasePhase;
            if (TransformerMethodInfo.HSideWinding.HasNeutral)
            {
                yield return WrResultKey.HSidePhaseNeutral;
            }

            yield return WrResultKey.XSidePhasePhase;
            if (TransformerMethodInfo.XSideWinding.HasNeutral)
            {
                yield return WrResultKey.XSidePhaseNeutral;
            }
        }

        public override void SetResults(MeasurementResultBase resultsBase)
        {
            // The pattern match also binds the typed model, so the code below can use it as
            // WrResultsModelV3.
            if (resultsBase.Kind != OwnMeasurementKind || !(resultsBase is WrResultsModelV3 results))
            {
                throw new ParameterException("Wrong measurement results.");
            }

            ActualResult = results;
            // Sets the last test time only when it is still null, taking the newest timestamp
            // found in the loaded results.
            MeasurementMethod.LastTestTime ??= WrHelpers.GetLastResultTimestamp(ActualResult);

            // Loaded results may lack configurations for connection alternatives. Any missing one
            // is created fresh, while stored ones are kept unchanged.
            foreach (Transformer.ePPPN connection in TransformerMethodInfo.ConnectionAlternatives)
            {
                var connectionName = connection.ToString();
                if (!ActualResult.AllPhaseConfigurations.ContainsKey(connectionName))
                {
                    ActualResult.AllPhaseConfigurations[connectionName] = CreateWindingResistancePhaseConfigurations(connection);
                }
            }

            // Runs over every stored configuration, including ones not among the current
            // alternatives, so each stored key gets a normalized entry.
            foreach (var kvp in ActualResult.AllPhaseConfigurations)
            {
                NormalizedPhaseInfos[kvp.Key] = kvp.Value.ToNormalizedWindingResistancePhaseInfos(Transformer);
            }

            // Adds an empty side container for each allowed key the loaded model lacks. Existing
            // side results and their measurements stay untouched.
            foreach (WrResultKey resultKey in AllowedResultKeys)
            {
                if (!ActualResult.SideResults.ContainsKey(resultKey.Key))
                {
                    AddNewSideResult(ActualResult, resultKey);
                }
            }
        }

        /// <summary>
        /// Builds a new result document and stamps it with the inspection id, a "wr" tag and the
        /// given GUID. It copies the tap counts and winding indexes, then creates configurations
        /// for each connection alternative and a side container for each allowed key.
        /// </summary>
        protected override WrResultsModelV3 CreateNewResults(Guid resultsGuid)
        {
            WrResultsModelV3 results = new WrResultsModelV3();

            DateTimeOffset cTime = DateTimeOffset.Now;
            string documentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, "wr", resultsGuid);
            results.InitializeDocumentBaseFields(documentId, cTime, resultsGuid);

            results.HSideTapCount = TransformerMethodInfo.HSideTapCount;
            results.XSideTapCount = TransformerMethodInfo.XSideTapCount;
            results.HSideWindingIndex = TransformerMethodInfo.HSideWindingIndex;
            results.XSideWindingIndex = TransformerMethodInfo.XSideWindingIndex;

            foreach (Transformer.ePPPN connection in TransformerMethodInfo.ConnectionAlternatives)
            {
                List<WindingResistancePhaseConfiguration> phaseConfigurations = CreateWindingResistancePhaseConfigurations(connection);
                results.AllPhaseConfigurations[connection.ToString()] = phaseConfigurations;
            }

            foreach (var resultKey in AllowedResultKeys)
            {
                AddNewSideResult(results, resultKey);
            }

            return results;
        }

        /// <summary>
        /// The side container's phase configuration key is the first connection alternative the
        /// result key belongs to. If no alternative matches, nothing is added, and later lookups
        /// for that key find no side result.
        /// </summary>
        private void AddNewSideResult(WrResultsModelV3 results, WrResultKey resultKey)
        {
            List<Transformer.ePPPN> acceptedConnections = TransformerMethodInfo.ConnectionAlternatives.Where(x => resultKey.IsPartOf(x)).ToList();
            if (acceptedConnections.Count == 0)
            {
                return;
            }

            Transformer.ePPPN firstSideConnection = acceptedConnections[0];

            WrResultsSide sideResult = new WrResultsSide
            {
                SideConnection = resultKey.Connection,
                IsHSide = resultKey.IsHSide,
                PhaseConfigurationKey = firstSideConnection.ToString()
            };

            // The dictionary key comes from the new side object's own Key, which SetResults and
            // SideResultsForConnectionExists look up as resultKey.Key or WrResultKey.CreateKey.
            results.SideResults[sideResult.Key] = sideResult;
        }

        public override void ClearResults()
        {
            // Removes only the measured values. The side containers and phase configurations
            // remain, so views can still be built for every connection afterwards.
            foreach (WrResultsSide sideResult in ActualResult.SideResults.Values)
            {
                sideResult.Results.Clear();
            }
        }

        public override int GetCompletedTestCount()
        {
            return WrHelpers.GetCompletedTestCount(ActualResult);
        }

        public override DateTimeOffset? GetLastResultTimestamp()
        {
            return WrHelpers.GetLastResultTimestamp(ActualResult);
        }

        public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos)
        {
            return new WrReport(this, windingInfos);
        }

        public override void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters)
        {
            // Passing null view parameters makes printing cover all side results; see
            // EnumeratePrintViewSideResults.
            ThermalPrint(printer, printParameters, null);
        }

        public void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters, WrPrintViewParameters viewParameters)
        {
            PrintingThermalWR transformerResistance = new PrintingThermalWR(printer, this, printParameters, viewParameters);
            transformerResistance.Print();
        }

        /// <summary>
        /// Builds the data for one connection. The view type picks the sides and taps:
        /// "WindingResistanceHSideView" gives only the H side with every tap,
        /// "WindingResistanceXSideView" gives only the X side with every tap, and any other value
        /// gives both sides at the selected tap of each. For example, the H-side view with
        /// HSideTapCount 5 yields taps 0 to 4.
        /// </summary>
        public WrViewResultsDto CreateViewResults(string viewType, Transformer.ePPPN connection, int hSideSelectedTapIndex, int xSideSelectedTapIndex)
        {
            WrViewResultsDto viewResults = new WrViewResultsDto
            {
                PhaseInfos = NormalizedPhaseInfos[connection.ToString()],
            };

            bool generateHSideResults = viewType != "WindingResistanceXSideView";
            bool generateXSideResults = viewType != "WindingResistanceHSideView";

            if (generateHSideResults)
            {
                // When no side result exists for this connection, one placeholder tap with empty
                // phase entries is added. The tap list is then never empty for a side that was
                // asked for.
                if (SideResultsForConnectionExists(true, connection))
                {
                    WrResultsSide hSideResult = GetHSideResultsForConnection(connection);
                    var tapIndexes = viewType == "WindingResistanceHSideView"
                        ? Enumerable.Range(0, TransformerMethodInfo.HSideTapCount)
                        : new List<int> { hSideSelectedTapIndex};

                    foreach (int tapIndex in tapIndexes)
                    {
                        viewResults.HSideTapResults.Add(CreateTapResults(hSideResult, tapIndex));
                    }
                }
                else
                {
                    // Even in the all-taps H-side view, the fallback uses the selected tap index
                    // rather than the whole range.
                    viewResults.HSideTapResults.Add(CreateEmptyTapResults(hSideSelectedTapIndex));
                }
            }

            if (generateXSideResults)
            {
                if (SideResultsForConnectionExists(false, connection))
                {
                    WrResultsSide xSideResult = GetXSideResultsForConnection(connection);
                    var tapIndexes = viewType == "WindingResistanceXSideView"
                        ? Enumerable.Range(0, TransformerMethodInfo.XSideTapCount)
                        : new List<int> { xSideSelectedTapIndex };

                    foreach (int tapIndex in tapIndexes)
                    {
                        viewResults.XSideTapResults.Add(CreateTapResults(xSideResult, tapIndex));
                    }
                }
                else
                {
                    viewResults.XSideTapResults.Add(CreateEmptyTapResults(xSideSelectedTapIndex));
                }
            }

            return viewResults;
        }

        /// <summary>
        /// Creates one entry per available phase that carries only tap and phase. Its timestamp
        /// stays unset, so consumers can see it as not measured.
        /// </summary>
        public WrTapResultsDto CreateEmptyTapResults(int tapIndex)
        {
            WrTapResultsDto tapResult = new WrTapResultsDto { TapIndex = tapIndex };
            foreach (var phase in TransformerMethodInfo.AvailablePhases)
            {
                tapResult.PhaseResults.Add(new WrMeasurementResultDto
                {
                    TapIndex = tapIndex,
                    Phase = phase
                });
            }
            return tapResult;
        }

        /// <summary>
        /// Deviation is computed only when at least one phase has a timestamp. Otherwise the phase
        /// entries keep their default deviation and passed values.
        /// </summary>
        public WrTapResultsDto CreateTapResults(WrResultsSide sideResult, int sideTapIndex)
        {
            WrTapResultsDto tapResult = new WrTapResultsDto { TapIndex = sideTapIndex };

            var phaseResults = CreateViewPhaseResults(sideResult, sideTapIndex).ToList();
            tapResult.PhaseResults.AddRange(phaseResults);

            if (phaseResults.Any(x => x.Timestamp != null))
            {
                // Both arrays keep one slot per phase, in phase order, with NaN where a phase has
                // no measurement, so they line up with phaseResults.
                var activeResistances = phaseResults.Select(x => x.Timestamp != null ? (double)x.ActualResistance : double.NaN).ToArray();
                var correctedResistances = phaseResults.Select(x => x.Timestamp != null ? (double)x.CorrectedResistance : double.NaN).ToArray();

                foreach (WrMeasurementResultDto phaseResult in phaseResults)
                {
                    // Phases without a result contribute NaN here, as in EnumerateResults, and
                    // keep their own deviation fields at their defaults.
                    if (phaseResult.Timestamp == null)
                    {
                        continue;
                    }

                    phaseResult.ActualPhDeviation = ResultsHelper.CalculateDeviation(activeResistances, phaseResult.ActualResistance);
                    phaseResult.CorrectedPhDeviation = ResultsHelper.CalculateDeviation(correctedResistances, phaseResult.CorrectedResistance);
                    // The pass flags compare each deviation with the method's configured maximum
                    // deviation, for both measured and temperature-corrected values.
                    phaseResult.ActualPhDeviationPassed = ResultsHelper.GetDeviationPassed(phaseResult.ActualPhDeviation, Settings.MaximumDeviation);
                    phaseResult.CorrectedPhDeviationPassed = ResultsHelper.GetDeviationPassed(phaseResult.CorrectedPhDeviation, Settings.MaximumDeviation);
                }
            }

            return tapResult;
        }

        /// <summary>
        /// Yields exactly one entry per available phase, in that order. A stored result is
        /// converted, and a missing one becomes a bare entry with only tap and phase set.
        /// </summary>
        private IEnumerable<WrMeasurementResultDto> CreateViewPhaseResults(WrResultsSide sideResult, int tapIndex)
        {
            foreach (string phase in TransformerMethodInfo.AvailablePhases)
            {
                // Stored results are keyed by tap index together with the phase name, the same key
                // form EnumerateResults uses.
                string resultKey = WrResult.CreateKey(tapIndex, phase);
                if (sideResult.Results.TryGetValue(resultKey, out WrResult result))
                {
                    yield return ConvertWindingResistanceResult(result, sideResult.IsHSide);
                }
                else
                {
                    yield return new WrMeasurementResultDto
                    {
                        TapIndex = tapIndex,
                        Phase = phase
                    };
                }
            }
        }

        /// <summary>
        /// Copies the stored measurement and adds the transformer's reference temperature. The
        /// corrected resistance is computed here from the measured resistance and the calculated
        /// temperature, so it is not read from the stored result.
        /// </summary>
        internal WrMeasurementResultDto ConvertWindingResistanceResult(WrResult result, bool isHSide)
        {
            return new WrMeasurementResultDto
            {
                Timestamp = result.Timestamp,
                IsHSide = isHSide,
                WindingIndex = result.WindingIndex,
                TapIndex = result.TapIndex,
                Phase = result.Phase,
                ITest = result.ITest,
                ActualResistance = result.ActualResistance,
                Temperatures = result.Temperatures.ToArray(),
                CalculatedTemperature = result.CalculatedTemperature,
                ReferenceTemperature = Transformer.ReferenceTemperature,
                CorrectedResistance = CalculateCorrectedResistance(isHSide, result.ActualResistance, result.CalculatedTemperature)
            };
        }

        private double CalculateCorrectedResistance(bool useHSide, double actualResistance, double calculatedTemperature)
        {
            // Each side uses its own converter, since the H and X windings can have different
            // temperature coefficients.
            WRConverterRrefBase converter = useHSide ? HSideResistanceConverter : XSideResistanceConverter;
            return converter.Convert(actualResistance, calculatedTemperature);
        }

        private string GetResultConnectionName(WrResultsSide sideResults)
        {
            // Builds the display name from the side's connection. GetResults passes it into every
            // view's parameters, and EnumerateResults puts it into each row's ConnectionText.
            return ConnectionHelpers.CreateSideConnectionName(sideResults.SideConnection);
        }

        public List<PhaseInfo> GetNormalizedPhaseInfos(WrResultsSide sideResults)
        {
            // Uses the side's phase configuration key, which AddNewSideResult set to the first
            // matching connection alternative.
            return GetNormalizedPhaseInfos(sideResults.PhaseConfigurationKey);
        }

        public List<PhaseInfo> GetNormalizedPhaseInfos(string connectionKey)
        {
            return NormalizedPhaseInfos[connectionKey];
        }

        /// <summary>
        /// Returns an empty configuration for the phase when the connection has no stored
        /// configurations, or when its list has no entry for that phase. Callers therefore never
        /// get null.
        /// </summary>
        public WindingResistancePhaseConfiguration GetPhaseConfiguration(Transformer.ePPPN connection, string phase)
        {
            var connectionName = connection.ToString();
            if (!ActualResult.AllPhaseConfigurations.ContainsKey(connectionName))
            {
                return WindingResistanceHelpers.GetEmptyPhaseConfiguration(phase);
            }
            
            return ActualResult.AllPhaseConfigurations[connectionName].Find(x => x.Phase == phase) ?? WindingResistanceHelpers.GetEmptyPhaseConfiguration(phase);
        }

        /// <summary>
        /// Call this before GetSideResultsForConnection, which uses the dictionary indexer and so
        /// fails on a missing key.
        /// </summary>
        public bool SideResultsForConnectionExists(bool fromHSide, Transformer.ePPPN connection)
        {
            string key = WrResultKey.CreateKey(fromHSide, connection);
            return ActualResult.SideResults.ContainsKey(key);
        }

        public WrResultsSide GetSideResultsForConnection(bool fromHSide, Transformer.ePPPN connection)
        {
            string key = WrResultKey.CreateKey(fromHSide, connection);
            return ActualResult.SideResults[key];
        }

        public WrResultsSide GetHSideResultsForConnection(Transformer.ePPPN connection)
        {
            return GetSideResultsForConnection(true, connection);
        }

        public WrResultsSide GetXSideResultsForConnection(Transformer.ePPPN connection)
        {
            return GetSideResultsForConnection(false, connection);
        }

        public IEnumerable<WrResultsSide> EnumerateAllSideResults()
        {
            foreach (WrResultsSide sideResults in ActualResult.SideResults.Values)
            {
                yield return sideResults;
            }
        }

        /// <summary>
        /// With no parameters, every side result is yielded. Otherwise the H side comes first, then
        /// the X side, for the selected connection: any supply mode other than XSide includes the H
        /// side, and any mode other than HSide includes the X side. Keys with no side result are
        /// skipped.
        /// </summary>
        public IEnumerable<WrResultsSide> EnumeratePrintViewSideResults(WrPrintViewParameters viewParameters)
        {
            if (viewParameters == null)
            {
                foreach (WrResultsSide sideResults in EnumerateAllSideResults())
                {
                    yield return sideResults;
                }
            }
            else
            {
                // First HSide...
                if (viewParameters.SelectedPowerSupplyMode != PowerSupplyMode.XSide)
                {
                    string key = WrResultKey.CreateKey(true, viewParameters.SelectedConnectionAlternative);
                    if (ActualResult.SideResults.TryGetValue(key, out WrResultsSide hSideResults))
                    {
                        yield return hSideResults;
                    }
                }

                // ...then XSide
                if (viewParameters.SelectedPowerSupplyMode != PowerSupplyMode.HSide)
                {
                    string key = WrResultKey.CreateKey(false, viewParameters.SelectedConnectionAlternative);
                    if (ActualResult.SideResults.TryGetValue(key, out WrResultsSide xSideResults))
                    {
                        yield return xSideResults;
                    }
                }
            }
        }

        /// <summary>
        /// Adds two or three views per side, in this order: measured graph, corrected graph when
        /// temperatures are enabled, then the table. Only Generate delegates are attached here, so
        /// the data is built later when a view is generated.
        /// </summary>
        public override ResultViews GetResults()
        {
            ResultViews views = new ResultViews();

            foreach (WrResultsSide sideResults in EnumerateAllSideResults())
            {
                string connectionName = GetResultConnectionName(sideResults);
                views.Views.Add(GetGraphView("WR-MeasuredGraph", sideResults, false, connectionName));

                if (AreTemperaturesEnabled)
                {
                    views.Views.Add(GetGraphView("WR-CorrectedGraph", sideResults, true, connectionName));
                }

                views.Views.Add(GetTableView("WR-Table", sideResults, connectionName));
            }

            return views;
        }

        private ResultView GetTableView(string name, WrResultsSide results, string connectionName)
        {
            ResultView tableView = new ResultView(name, false);
            // The winding index is computed once and captured by the delegate. It is also placed
            // in the view parameters so the caller can tell the views apart.
            int windingIndex = results.IsHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
            tableView.Parameters["windingIndex"] = windingIndex;
            tableView.Parameters["connectionName"] = connectionName;

            // The delegate keeps a reference to this provider's side result object. Generating
            // later reflects the measurements present at that time, and ClearResults would empty
            // the table.
            tableView.Generate = (cancellationToken) => 
            {
                WrTableData tableData = new WrTableData
                {
                    WindingIndex = windingIndex,
                    DisplayTaps = results.IsHSide ? TransformerMethodInfo.HSideTapCount > 1 : TransformerMethodInfo.XSideTapCount > 1,
                };

                foreach (WrTableRow row in EnumerateResults(results))
                {
                    // Cancellation is checked once per row, so a long table can stop partway
                    // through with a partly filled row list that is never assigned.
                    cancellationToken.ThrowIfCancellationRequested();
                    tableData.Rows.Add(row);
                }

                tableView.TableData = tableData;
            };

            return tableView;
        }

        private ResultView GetGraphView(string name, WrResultsSide results, bool useCorrectedValue, string connectionName)
        {
            ResultView graphView = new ResultView(name, true);
            int windingIndex = results.IsHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;
            graphView.Parameters["windingIndex"] = windingIndex;
            graphView.Parameters["connectionName"] = connectionName;

            graphView.Generate = (cancellationToken) =>
            {
                // Graph construction happens in WrGraph. This provider passes itself so the graph
                // can reach its lookups, and the flag picks corrected or measured values.
                graphView.GraphData = WrGraph.CreateGraphData(this, results, useCorrectedValue, cancellationToken);
            };

            return graphView;
        }

        /// <summary>
        /// Flattens the table rows of every side result, in dictionary order, for the CSV body. It
        /// includes taps with no measurement, because skipEmptyResults stays false.
        /// </summary>
        private IEnumerable<WrTableRow> EnumerateCsvResults()
        {
            foreach (WrResultsSide sideResults in EnumerateAllSideResults())
            {
                foreach (WrTableRow row in EnumerateResults(sideResults))
                {
                    yield return row;
                }
            }
        }

        /// <summary>
        /// Produces one row per normalized phase for each tap, either all taps of the side or only
        /// the single tap given. When skipEmptyResults is set, taps where no phase was measured are
        /// dropped. For example, with three phases and nothing measured on tap 2, those three rows
        /// are left out.
        /// </summary>
        public IEnumerable<WrTableRow> EnumerateResults(WrResultsSide sideResults, bool skipEmptyResults = false, int? singleTapIndex = null)
        {
            int tapCount = sideResults.IsHSide ? TransformerMethodInfo.HSideTapCount : TransformerMethodInfo.XSideTapCount;

            TransformerWinding winding = sideResults.IsHSide ? TransformerMethodInfo.HSideWinding : TransformerMethodInfo.XSideWinding;
            int windingIndex = sideResults.IsHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex;

            List<PhaseInfo> phaseInfos = GetNormalizedPhaseInfos(sideResults);

            var tapIndexes = singleTapIndex.HasValue 
                ? new[] { singleTapIndex.Value }
                : Enumerable.Range(0, tapCount);

            foreach (int tapIndex in tapIndexes)
            {
                // The tap label comes from the winding's tap list, so that list must have at least
                // as many entries as the side's tap count.
                string tapLabel = winding.Taps[tapIndex].Label;
                List<WrTableRow> rows = new List<WrTableRow>();

                foreach (PhaseInfo phaseInfo in phaseInfos)
                {
                    // The phase info holds both sides' connection texts, and the row takes the one
                    // for the side being listed.
                    string connectionName = sideResults.IsHSide ? phaseInfo.HSideConnection : phaseInfo.XSideConnection;

                    WrTableRow row = new WrTableRow()
                    {
                        WindingIndex = windingIndex,

                        TapIndex = tapIndex,
                        TapLabel = tapLabel,

                        Phase = phaseInfo.Phase,
                        Connection = connectionName,
                        ConnectionText = ConnectionHelpers.CreateSideConnectionName(sideResults.SideConnection)
                    };

                    string resultKey = WrResult.CreateKey(tapIndex, phaseInfo.Phase);
                    if (sideResults.Results.TryGetValue(resultKey, out WrResult result))
                    {
                        row.Timestamp = result.Timestamp;
                        row.ITest = result.ITest;
                        row.ActualResistance = result.ActualResistance;
                        row.CalculatedTemperature = result.CalculatedTemperature;
                        row.Temperatures = result.Temperatures.ToArray();

                        // Uses the same converter choice as the view path, so table, CSV and view
                        // show the same corrected value for a result.
                        row.CorrectedResistance = CalculateCorrectedResistance(sideResults.IsHSide, result.ActualResistance, result.CalculatedTemperature);
                    }

                    rows.Add(row);
                }

                // Rows for one tap are built first, and nothing is yielded until the whole group
                // exists, because each row's deviation depends on all phases of that tap.
                bool anyResult = rows.Any(x => x.Timestamp != null);
                if (anyResult)
                {
                    foreach (WrTableRow row in rows)
                    {
                        // Unmeasured phases enter the set as NaN, matching the NaN slots in
                        // CreateTapResults. Unlike that path, every row here gets a deviation,
                        // including rows with no resistance.
                        row.ActualPhDeviation = ResultsHelper.CalculateDeviation(rows.Select(x => x.ActualResistance.GetValueOrDefault(double.NaN)), row.ActualResistance);
                        row.ActualPhDeviationPassed = ResultsHelper.GetDeviationPassed(row.ActualPhDeviation, Settings.MaximumDeviation);

                        row.CorrectedPhDeviation = ResultsHelper.CalculateDeviation(rows.Select(x => x.CorrectedResistance.GetValueOrDefault(double.NaN)), row.CorrectedResistance);
                        row.CorrectedPhDeviationPassed = ResultsHelper.GetDeviationPassed(row.CorrectedPhDeviation, Settings.MaximumDeviation);
                    }
                }

                if (anyResult || !skipEmptyResults)
                {
                    foreach (WrTableRow row in rows)
                    {
                        yield return row;
                    }
                }
            }
        }

        protected override void CsvWriteTestObjectHeader(StreamWriter writer, string csvSeparator)
        {
            base.CsvWriteTestObjectHeader(writer, csvSeparator);
            // After the base header, this writes the reference temperature, then one temperature
            // coefficient line per enabled winding. The winding index in each label counts all
            // windings, including disabled ones.
            CsvWriteHeaderLine(writer, csvSeparator, "Reference Temperature [" + FormatHelpers.TemperatureUnit + "]", FormatHelpers.FormatTemperature(Transformer.ReferenceTemperature));

            for (int windingIndex = 0; windingIndex < Transformer.Windings.Length; windingIndex++)
            {
                TransformerWinding winding = Transformer.Windings[windingIndex];
                if (winding.Enabled)
                {
                    CsvWriteHeaderLine(writer, csvSeparator, FormatHelpers.WindingIndexToLongString(windingIndex) + " Temperature Coefficient [" + FormatHelpers.TemperatureUnit + "]", FormatHelpers.FormatTemperatureCoefficent(winding.TemperatureCoefficient));
                }
            }
        }

        protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
        {
            base.CsvWriteInspectionHeader(writer, csvSeparator);
            // Writes the test current configured for the H side and then the X side, each labelled
            // with its winding's long name, followed by the stability condition and maximum
            // deviation.
            CsvWriteHeaderLine(writer, csvSeparator, FormatHelpers.WindingIndexToLongString(TransformerMethodInfo.HSideWindingIndex) + " Current [A]", FormatHelpers.DoubleToString(Settings.HSideCurrent));
            CsvWriteHeaderLine(writer, csvSeparator, FormatHelpers.WindingIndexToLongString(TransformerMethodInfo.XSideWindingIndex) + " Current [A]", FormatHelpers.DoubleToString(Settings.XSideCurrent));

            CsvWriteHeaderLine(writer, csvSeparator, "Stability", Settings.StabilityCondition);
            CsvWriteHeaderLine(writer, csvSeparator, "Max. Deviation [%]", FormatHelpers.PercentToString(Settings.MaximumDeviation));
        }

        protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
        {
            base.CsvWriteResults(writer, csvSeparator);

            // Eighteen columns. The value list below must keep this exact order, or values end up
            // under the wrong headers.
            string[] headers = new string[] { "WS", "Tap", "Phase", "Connection", "RMeas [Ω]", "RCorr [Ω]", "T1 [" + FormatHelpers.TemperatureUnit + "]", "T2 [" + FormatHelpers.TemperatureUnit + "]", "T3 [" + FormatHelpers.TemperatureUnit + "]", "T4 [" + FormatHelpers.TemperatureUnit + "]", "T5 [" + FormatHelpers.TemperatureUnit + "]", "TExt [" + FormatHelpers.TemperatureUnit + "]", "TAvg [" + FormatHelpers.TemperatureUnit + "]", "ITest [A]", "DevMeas. [%]", "DevMeas. Passed", "DevCorr. [%]", "DevCorr. Passed" };

            CsvWriteTableLine(writer, csvSeparator, headers);

            foreach (WrTableRow row in EnumerateCsvResults())
            {
                // The temperature array is read out of order: slots 1 to 5 fill T1 to T5, and slot
                // 0 fills TExt. The array therefore needs at least six entries.
                List<string> values = new List<string>
                {
                    FormatHelpers.WindingIndexToShortString(row.WindingIndex) + " (" + row.ConnectionText + ")",
                    row.TapLabel,
                    row.Phase,
                    row.Connection,
                    FormatHelpers.DoubleToString(row.ActualResistance),
                    FormatHelpers.DoubleToString(row.CorrectedResistance),
                    FormatHelpers.TemperatureToString(row.Temperatures[1]),
                    FormatHelpers.TemperatureToString(row.Temperatures[2]),
                    FormatHelpers.TemperatureToString(row.Temperatures[3]),
                    FormatHelpers.TemperatureToString(row.Temperatures[4]),
                    FormatHelpers.TemperatureToString(row.Temperatures[5]),
                    FormatHelpers.TemperatureToString(row.Temperatures[0]),
                    FormatHelpers.TemperatureToString(row.CalculatedTemperature),
                    FormatHelpers.DoubleToString(row.ITest),
                    FormatHelpers.PercentToString(row.ActualPhDeviation),
                    FormatHelpers.BooleanToString(row.ActualPhDeviationPassed),
                    FormatHelpers.PercentToString(row.CorrectedPhDeviation),
                    FormatHelpers.BooleanToString(row.CorrectedPhDeviationPassed)
                };


                // One line per row from EnumerateCsvResults, so unmeasured taps and phases appear
                // with empty measurement fields.
                CsvWriteTableLine(writer, csvSeparator, values);
            }
        }
    }
}
