/*
 * Exposes the results of one demagnetization measurement to the shared transformer-result code.
 * Initialize accepts only a DemagMethodModel of kind Demagnetization, and the typed
 * MeasurementMethod and Settings accessors depend on that check. SetResults or CreateNewResults
 * supplies the DemagResultsModel that every other member reads through ActualResult. Its
 * LastResult and Graph may each be null, so the result views, view DTO, CSV and report fall back
 * to values from Settings when no run is stored. Phase text is resolved in one place,
 * GetNormalizedPhaseInfo, which the table view, CSV header and report share.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.Dtos;
using Peldetix.MeasurementMethod.Demagnetization.Report;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace Peldetix.MeasurementMethod.Demagnetization
{
    /// <summary>
    /// Result provider for the demagnetization method; the graph, report and thermal print builders
    /// receive the whole provider and read ActualResult from it.
    /// </summary>
    class DemagResultProvider : TransformerResultProviderBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.Demagnetization;

        /// <summary>
        /// Starts as an empty model so members can be read before SetResults. SetResults replaces
        /// the whole instance, while ClearResults only empties it.
        /// </summary>
        public DemagResultsModel ActualResult { get; private set; } = new DemagResultsModel();



        public DemagResultProvider(ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// This hard cast succeeds because Initialize rejects any method that is not a
        /// DemagMethodModel.
        /// </summary>
        public DemagMethodModel MeasurementMethod => (DemagMethodModel)MeasurementInfo.MeasurementMethod;

        private DemagMethodSettings Settings => MeasurementMethod.Settings;


        public override MeasurementResultBase MeasurementResult => ActualResult;

        public override void Initialize(MeasurementInfo measurementInfo)
        {
            // Both the kind and the runtime type are checked. A method of another kind, or a
            // Demagnetization-kind method of another class, is rejected before base.Initialize
            // runs.
            if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || measurementInfo.MeasurementMethod is not DemagMethodModel)
            {
                throw new ParameterException("Wrong measurement method.");
            }

            base.Initialize(measurementInfo);
        }


        protected override MeasurementResultBase CreateNewResults(Guid resultsGuid)
        {
            DemagResultsModel newResults = new();
            DateTimeOffset now = DateTimeOffset.Now;

            // The document id combines the inspection id, the fixed method tag and the new results
            // GUID, which is also stored in the document's base fields.
            var resultsDocumentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, "demag", resultsGuid);
            newResults.InitializeDocumentBaseFields(resultsDocumentId, now, measurementResultsGuid: resultsGuid);
            return newResults;
        }

        public override void SetResults(MeasurementResultBase resultsBase)
        {
            // Kind and type must both match; any other results object throws instead of being
            // stored.
            if (resultsBase.Kind == MeasurementKind.Demagnetization && resultsBase is DemagResultsModel results)
            {
                ActualResult = results;

                // Stored results may carry only the phase text. The configuration is rebuilt from
                // it, the transformer info and the configured PST connection so that
                // GetNormalizedPhaseInfo can normalize it.
                if (ActualResult.LastResult != null && ActualResult.LastResult.PhaseConfiguration == null && !string.IsNullOrEmpty(ActualResult.LastResult.Phase))
                {
                    ActualResult.LastResult.PhaseConfiguration = DemagHelpers.CreateDemagPhaseConfiguration(ActualResult.LastResult.Phase, TransformerMethodInfo, Settings.PstConnection);
                }

                DemagMethodModel method = MeasurementMethod;
                // Fills the method's last test time only when it is still null, taking the latest
                // timestamp from the loaded results; an existing value is kept.
                method.LastTestTime ??= DemagHelpers.GetLastResultTimestamp(ActualResult);
            }
            else
            {
                throw new ParameterException("Wrong measurement results.");
            }
        }

        /// <summary>
        /// With no stored run, returns a default phase: A on single-phase transformers, B
        /// otherwise. Otherwise it returns the phase configuration normalized against the
        /// transformer, or the raw stored phase string when there is no configuration.
        /// </summary>
        public PhaseInfo GetNormalizedPhaseInfo()
        {
            if (ActualResult.LastResult == null)
            {
                return new PhaseInfo(TransformerMethodInfo.IsSinglePhase ? "A" : "B");
            }

            var phaseInfo = ActualResult.LastResult.PhaseConfiguration?.ToNormalizedPhaseInfo(Transformer);
            phaseInfo ??= new PhaseInfo(ActualResult.LastResult.Phase);       //Problem during save because phase config is null :(
            return phaseInfo;
        }

        public override ResultViews GetResults()
        {
            // The graph view is listed before the table view.
            return new ResultViews
            {
                Views =
                {
                    GetGraphView(DemagConstants.ResultViewGraph),
                    GetTableView(DemagConstants.ResultViewTable),
                }
            };
        }

        private ResultView GetTableView(string name)
        {
            ResultView view = new(name, false);

            DemagTableData tableData;
            // Without a stored run, only the phase and the cycle count derived from the Step
            // setting are filled; the measured fields keep their defaults.
            if (ActualResult.LastResult == null)
            {
                // No results, create instance for get path results
                tableData = new()
                {
                    PhaseInfo = GetNormalizedPhaseInfo(),
                    TotalCycles = DemagHelpers.GetDemagStepCount(Settings.Step),
                };
            }
            else
            {
                tableData = new()
                {
                    PhaseInfo = GetNormalizedPhaseInfo(),
                    TotalCycles = ActualResult.LastResult.TotalCycles,
                    CycleNr = ActualResult.LastResult.CycleNr,
                    MaximalFlux = ActualResult.LastResult.MaximalFlux,
                    MaximalRemanentFlux = ActualResult.LastResult.MaximalRemanentFlux,
                    InitialRemanentFlux = ActualResult.LastResult.InitialRemanentFlux,
                    FinalRemanentFlux = ActualResult.LastResult.FinalRemanentFlux
                };
            };
            // Start current always comes from the current settings, with or without a stored run.
            tableData.StartCurrent = Settings.StartCurrent;
            view.TableData = tableData;

            return view;
        }

        private ResultView GetGraphView(string name)
        {
            ResultView graphView = new(name, true);

            // lazy load GraphData
            graphView.Generate = cancellationToken =>
            {
                // Reads ActualResult when Generate runs, not when the view was built, and passes
                // the token on so copying the points can be cancelled.
                graphView.GraphData = DemagGraph.CreateGraphData(this, cancellationToken);
            };

            return graphView;
        }

        public override int GetCompletedTestCount()
        {
            return DemagHelpers.GetCompletedTestCount(ActualResult);
        }

        public override DateTimeOffset? GetLastResultTimestamp()
        {
            return DemagHelpers.GetLastResultTimestamp(ActualResult);
        }

        public override void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters)
        {
            new PrintingThermalDM(printer, this, printParameters).Print();
        }

        public override void ClearResults()
        {
            // Only the run data and the graph are dropped; the same ActualResult instance and its
            // document fields stay in place.
            ActualResult.LastResult = null;
            ActualResult.Graph = null;
        }

        public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos)
        {
            return new DemagReport(this, windingInfos);
        }

        public DemagMeasurementResultDto CreateViewResults()
        {
            DemagMeasurementResultDto measurementResultDto;
            // With no stored run, the DTO carries only the cycle total derived from the Step
            // setting.
            if (ActualResult.LastResult == null)
            {
                measurementResultDto = new(){ TotalCycles = DemagHelpers.GetDemagStepCount(Settings.Step), };
            }
            else
            {
                measurementResultDto = new(ActualResult.LastResult);
            }
            measurementResultDto.StartCurrent = Settings.StartCurrent;

            measurementResultDto.Updatechart = true; // always update graph
            if (ActualResult.Graph != null)
            {
                // A new list is made, so points added to the stored graph afterwards do not change
                // this DTO. Chart data stays unset when there is no graph.
                measurementResultDto.ChartPoints = new List<DemagPoint>(ActualResult.Graph.Points);
                measurementResultDto.ChartXMax = ActualResult.Graph.XAxisMaximum;
                measurementResultDto.ChartYMax = ActualResult.Graph.YAxisMaximum;
            }

            return measurementResultDto;
        }

        protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
        {
            base.CsvWriteInspectionHeader(writer, csvSeparator);

            PhaseInfo phaseInfo = GetNormalizedPhaseInfo();

            CsvWriteHeaderLine(writer, csvSeparator, "Start Current [A]", FormatHelpers.DoubleToString(Settings.StartCurrent));
            // Steps prefers the stored run's total and falls back to the count derived from the
            // Step setting.
            CsvWriteHeaderLine(writer, csvSeparator, "Steps", FormatHelpers.NumberToString(ActualResult.LastResult?.TotalCycles ?? DemagHelpers.GetDemagStepCount(Settings.Step)));
            // An empty key and value give a blank row between the settings lines and the result
            // lines.
            CsvWriteHeaderLine(writer, csvSeparator, string.Empty, string.Empty);
            CsvWriteHeaderLine(writer, csvSeparator, "Phase", phaseInfo.Phase);
            CsvWriteHeaderLine(writer, csvSeparator, "Connection", phaseInfo.HSideConnection);
            // Without a stored run, these flux values are passed to the formatters as null.
            CsvWriteHeaderLine(writer, csvSeparator, "Saturation Flux [Vs]", FormatHelpers.DoubleToString(ActualResult.LastResult?.MaximalFlux));
            CsvWriteHeaderLine(writer, csvSeparator, "Maximal Remanent Flux [Vs]", FormatHelpers.DoubleToString(ActualResult.LastResult?.MaximalRemanentFlux));
            CsvWriteHeaderLine(writer, csvSeparator, "Initial Remanent Flux [%]", FormatHelpers.PercentToString(ActualResult.LastResult?.InitialRemanentFlux));
            CsvWriteHeaderLine(writer, csvSeparator, "Final Remanent Flux [%]", FormatHelpers.PercentToString(ActualResult.LastResult?.FinalRemanentFlux));
        }

        protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
        {
            base.CsvWriteResults(writer, csvSeparator);

            // The column header is written even when there is no graph, so the table section
            // always has its header row.
            string[] header = new string[] { "Step", "Current [A]", "Magnetic Flux [Vs]" };
            CsvWriteTableLine(writer, csvSeparator, header);

            if (ActualResult.Graph == null)
            {
                return;
            }

            // One row per graph point in stored order: cycle number, then X as current, then Y as
            // magnetic flux, matching the header above.
            foreach (var point in ActualResult.Graph.Points)
            {
                var values = new List<string> {
                    $"{point.CycleNr}",
                    FormatHelpers.DoubleToString(point.X),
                    FormatHelpers.DoubleToString(point.Y)
                };
                CsvWriteTableLine(writer, csvSeparator, values);
            }
        }
    }
}
