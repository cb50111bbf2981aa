/*
 * Runs a transformer demagnetization measurement on the device, streams intermediate results to
 * the client as hub messages, and saves results and inspection data. Initialize checks the method
 * kind, prepares the result provider and derives the step table and start current from the
 * settings. UpdateSettingsAsync replaces settings and may keep, flag or clear stored results.
 * Start resets the per-run state, links a fresh result DTO into the result model and starts the
 * device. ProcessResultAsync then handles each device result, building points, flux ratios and
 * chart data according to the result flags. ClearResults resets the shared run state at every
 * start.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.Dtos;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using System.Text.Json;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;

namespace Peldetix.MeasurementMethod.Demagnetization
{
    /// <summary>
    /// Demagnetization variant of TransformerMethodBase; the overrides below supply its result
    /// provider, test counts, modes, license check and result handling.
    /// </summary>
    internal class DemagMethod : TransformerMethodBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.Demagnetization;
        private readonly DemagResultProvider _resultProvider;
        /// <summary>
        /// This class adds no entries to it; GetActualStateParameters returns it as it is.
        /// </summary>
        private readonly ParametersDictionary _actualStateMethodParameters = new();
        /// <summary>
        /// The DTO built up during a run. Start stores this same instance as
        /// ActualResult.LastResult, so later changes to it are part of what SaveResultsAsync saves.
        /// </summary>
        private DemagMeasurementResultDto _lastMeasurementResultDto = new();
        /// <summary>
        /// Points from single results since the last chart update; UpdateChartData moves them into
        /// the chart and then empties the list.
        /// </summary>
        private readonly List<DemagPoint> _actualPoints = new();
        /// <summary>
        /// Defaults only until OnUpdatedSettings, which Initialize calls, replaces them from
        /// Settings.
        /// </summary>
        private WRDemagSteps _actualSteps = WRDemagSteps.Fine90A;
        private WRPSTestCurrent _actualIStart = WRDemag.AllDemagCurrents[2];

        /// <summary>
        /// Final remanent flux ratio of the latest shown cycle, kept outside the DTO because
        /// ConvertGotResult sets the DTO value back to null on every cycle; it is copied in only
        /// when the last-result flag arrives.
        /// </summary>
        private double? _lastFinalRemanentFlux;
        /// <summary>
        /// Makes the full chart rebuild from the cycle history happen once per run; ClearResults
        /// resets it.
        /// </summary>
        private bool _isUpdateChartDone;

        public DemagMethod(ILogger<DemagMethod> logger, IMeasurementControl controller) : base(logger, controller)
        {
            _resultProvider = new DemagResultProvider(logger);

            ActiveViewType = "DemagnetizationView";
        }

        public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

        public override IResultProvider ResultProvider => _resultProvider;

        /// <summary>
        /// The cast relies on Initialize having rejected any method model that is not a
        /// DemagMethodModel.
        /// </summary>
        private DemagMethodModel MeasurementMethod
            => (DemagMethodModel)MeasurementInfo.MeasurementMethod;

        private DemagMethodSettings Settings
        {
            get => MeasurementMethod.Settings;
            set => MeasurementMethod.Settings = value;
        }

        public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState,
            DeviceControlDev device)
        {
            // Both the kind and the model type must match, because Settings and MeasurementMethod
            // cast the model without further checks.
            if (measurementInfo.MeasurementMethod.Kind != ActualMeasurementKind
                || measurementInfo.MeasurementMethod is not DemagMethodModel)
            {
                throw new ParameterException("Wrong measurement method.");
            }

            base.Initialize(measurementInfo, testObjectState, device);

            _resultProvider.Initialize(measurementInfo);

            SendActualState();

            // Throws ParameterException if the configured start current matches none of
            // WRDemag.AllDemagCurrents.
            OnUpdatedSettings();
        }

        public override async Task LoadResultsAsync()
        {
            // Give way to any potential ongoing save operations.
            await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);

            // Provide the results.
            CreateAndSendViewResults();

            await CheckSettingsAsync().ConfigureAwait(false);
        }

        private void CreateAndSendViewResults()
        {
            SendViewResult(_resultProvider.CreateViewResults());
        }

        private void SendViewResult(DemagMeasurementResultDto viewResults)
        {
            SendHubMessage("DemagViewResults", viewResults);
        }

        protected override int GetCompletedTestCount()
        {
            return _resultProvider.GetCompletedTestCount();
        }

        protected override int CalculateTestCount()
        {
            return DemagHelpers.CalculateTestCount(TransformerMethodInfo);
        }

        protected override DateTimeOffset? GetLastResultTimestamp()
        {
            return _resultProvider.GetLastResultTimestamp();
        }

        public override string[] GetAvailableModes()
        {
            return TransformerMethodInfo.IsSinglePhase ? SinglePhaseModes : ThreePhaseModes;
        }

        public override int GetDefaultModeIndex()
        {
            // Index 0 of SinglePhaseModes for single-phase objects, index 1 of ThreePhaseModes
            // otherwise.
            return TransformerMethodInfo.IsSinglePhase ? 0 : 1;
        }

        public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
        {
            // DeleteExistingResults has three states: null means the caller has not decided, false
            // keeps the results but flags them, and true clears them.
            if (settingsUpdate.Kind != OwnMeasurementKind
                || settingsUpdate is not DemagSettingsUpdateDto realMeasurementSettingsUpdate)
            {
                throw new ParameterException("Wrong measurement settings.");
            }

            var isInspectionUpdated = false;
            var areResultsUpdated = false;
            var isNewViewResultNeeded = false;

            if (realMeasurementSettingsUpdate.Settings != null)
            {
                // Returns false with nothing changed when stored results exist, the new settings
                // would invalidate them and the caller has not said whether to delete them, so the
                // caller can ask and call again.
                if (!settingsUpdate.DeleteExistingResults.HasValue
                    && GetLastResultTimestamp().HasValue
                    && DemagHelpers.DoesNewSettingsInvalidateResults(Settings,
                        realMeasurementSettingsUpdate.Settings))
                {
                    // The existing results need to be deleted, but it has not been requested.
                    return false;
                }

                // Keeping results under changed settings stamps the ignore time on the result
                // model, which is why the results must be saved again.
                if (settingsUpdate.DeleteExistingResults == false)
                {
                    // Ignore the settings modification.
                    _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                    areResultsUpdated = true;
                }

                Settings = realMeasurementSettingsUpdate.Settings;

                isInspectionUpdated = true;

                // Recomputes the step table and start current before saving, so an unmatched start
                // current throws before anything is persisted.
                OnUpdatedSettings();

                await SaveInspectionAsync().ConfigureAwait(false);
            }

            // This also runs when no new settings came with the update, so a request may only
            // clear results.
            if (settingsUpdate.DeleteExistingResults == true)
            {
                _resultProvider.ClearResults();

                areResultsUpdated = true;
                isNewViewResultNeeded = true;
                isInspectionUpdated = true;
            }
            else if (_resultProvider.ActualResult.LastResult == null)
            {
                // The results might be empty already, but let's produce the result if no result exists yet.
                isNewViewResultNeeded = true;
            }

            SendActualState();

            if (isNewViewResultNeeded)
            {
                CreateAndSendViewResults();
            }

            // Wait for possible result and inspection saves to complete.
            var tasks = new List<Task>();

            if (areResultsUpdated)
            {
                // Result and inspection saves start together and are awaited together below.
                tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
            }

            if (isInspectionUpdated)
            {
                tasks.Add(UpdateAndSaveInspectionAsync());
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Refreshes the test count and last test time from the result provider so the saved
        /// inspection agrees with the current results.
        /// </summary>
        private Task UpdateAndSaveInspectionAsync()
        {
            MeasurementMethod.TestsCompleted = GetCompletedTestCount();
            MeasurementMethod.LastTestTime = GetLastResultTimestamp();

            return SaveInspectionAsync();
        }

        protected override ParametersDictionary GetActualStateParameters()
        {
            return _actualStateMethodParameters;
        }

        private void SendMeasurementResult(DemagMeasurementResultDto measurementResult)
        {
            SendHubMessage("DemagResult", measurementResult);
            LogResultSent(measurementResult);
        }

        protected override bool CheckLicense()
        {
            return DemagHelpers.CheckLicense(Controller.GetValidOptions());
        }

        public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
        {
            return Task.FromResult(Start(startParameters));
        }

        private bool Start(StartMeasurementParameters startParameters)
        {
            // Returns false without logging or touching state when the base class reports that a
            // start is not allowed.
            if (!CanStart)
            {
                return false;
            }

            LogMeasurementStart(startParameters);

            UpdateRecentInfo();

            var mode = startParameters.Mode;
            // An unknown mode throws before any state is changed.
            if (!GetAvailableModes().Contains(mode))
            {
                throw new ArgumentException($"Mode not available {mode}.", nameof(mode));
            }

            var tmsSettings = DemagHelpers.GeTrafoCombinationsKz(TransformerMethodInfo, Settings.PstConnection);
            // GetDemagMode throws ParameterException for any mode other than A, B or C, even one
            // listed by GetAvailableModes.
            var demagMode = GetDemagMode(mode);

            var measureParameter = new WRMeasureParameter
            {
                Caption = new mAtosCaption("DM"),
                GoParameter = new mAtosGoParameter("DM", mode, true),
                Demag = new WRDemag("DM", _actualIStart, _actualSteps, demagMode),
                TimeOffset = new(WRTimeOffset.TimeOffsetSync.None, 0),
                Nameplate = WindingResistanceHelpers.GetNameplate(MeasurementInfo),
                TapChanger = WindingResistanceHelpers.GetTapChanger(TransformerMethodInfo, true)
            };

            // ClearResults replaces _lastMeasurementResultDto, so the phase data must be set after
            // it or it would be lost; it also sends an empty result to the client.
            ClearResults();

            var phaseConfiguration = DemagHelpers.CreateDemagPhaseConfiguration(mode,
                TransformerMethodInfo, tmsSettings);
            _lastMeasurementResultDto.Phase = phaseConfiguration.Phase;
            _lastMeasurementResultDto.PhaseConfiguration = phaseConfiguration;
            _resultProvider.ActualResult.LastResult = _lastMeasurementResultDto;

            // The method's result is the device's answer to the start request.
            return Device.StartWRMeasure(eWRMeasureMode.Demag_TrafoVG, measureParameter, tmsSettings);
        }

        /// <summary>
        /// Ignores results of any other type. Flags decide the work: bShow converts and sends,
        /// bLast adds the final flux and sends again, bStore saves results and bLast also saves the
        /// inspection. Exceptions are logged and not rethrown.
        /// </summary>
        protected override async Task ProcessResultAsync(GotResult measurementResult)
        {
            if (measurementResult is not GotResultWRDemagResults gotDemagResult)
            {
                return;
            }

            try
            {
                LogResultInfo($"### New Result {"DM"}: RelTime_ms={measurementResult.RelTime_ms}, Flags='{gotDemagResult.MeasFlgs}', Cycle='{gotDemagResult.Cycle}', I={gotDemagResult.It_end}, Flux={gotDemagResult.IntUi_dt_abs}");

                // CreatePoint returns null for skipped or NaN results, so those never reach the
                // chart.
                var point = CreatePoint(gotDemagResult);

                if (point != null)
                {
                    _actualPoints.Add(point);
                }

                if (gotDemagResult.MeasFlgs.bShow)
                {
                    if (!gotDemagResult.MeasFlgs.bSkipDemag)
                    {
                        // With bSkipDemag set, the DTO keeps the values of the previous cycle and
                        // only the chart is updated.
                        ConvertGotResult(gotDemagResult);
                    }

                    UpdateChartData(gotDemagResult);
                    SendMeasurementResult(_lastMeasurementResultDto);
                }

                if (gotDemagResult.MeasFlgs.bLast)
                {
                    // ConvertGotResult nulls the DTO's final flux on every cycle, so the value
                    // computed for the latest cycle is copied in only here.
                    _lastMeasurementResultDto.FinalRemanentFlux = _lastFinalRemanentFlux;

                    // When bShow is also set, this is the second update for the same result:
                    // _actualPoints is already empty, so ChartPoints is sent as an empty list and
                    // nothing new is added to the graph.
                    UpdateChartData(gotDemagResult);
                    SendMeasurementResult(_lastMeasurementResultDto);
                }

                var tasks = new List<Task>();

                if (gotDemagResult.MeasFlgs.bStore)
                {
                    tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
                }

                if (gotDemagResult.MeasFlgs.bLast)
                {
                    tasks.Add(UpdateAndSaveInspectionAsync());
                }

                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Unable to process DM results.");
            }
        }

        private void ConvertGotResult(GotResultWRDemagResults gotResultDemag)
        {
            var gotResultCycle = gotResultDemag.Cycle;
            var header = gotResultCycle.Header;

            _lastMeasurementResultDto.Timestamp = DateTimeOffset.Now;
            _lastMeasurementResultDto.StartCurrent = Settings.StartCurrent;
            _lastMeasurementResultDto.CycleNr = gotResultCycle.Cycle;
            _lastMeasurementResultDto.TotalCycles = header.NumOfCycles;
            _lastMeasurementResultDto.ITest = gotResultDemag.It_end;
            _lastMeasurementResultDto.MagneticFlux = gotResultDemag.IntUi_dt_abs;
            _lastMeasurementResultDto.Updatechart = false;

            // Get maximal and initial remanent flux from the second of the completed cycles.
            if (gotResultCycle.Cycle > 2 && _lastMeasurementResultDto.MaximalFlux == null)
            {
                var cycleResult1 = header.demagResultsCycle[0];
                var cycleResult2 = header.demagResultsCycle[1];

                // Achtung! MaximalRemanentFlux have to be calculated prior to InitialRemanentFlux!
                _lastMeasurementResultDto.MaximalFlux = Math.Max(Math.Abs(cycleResult1.IntUdt_0B),
                    Math.Abs(cycleResult2.IntUdt_0B));
                _lastMeasurementResultDto.MaximalRemanentFlux = Math.Max(Math.Abs(cycleResult1.IntUdt_0C),
                    Math.Abs(cycleResult2.IntUdt_0C));

                if (_lastMeasurementResultDto.MaximalRemanentFlux != 0)
                {
                    _lastMeasurementResultDto.InitialRemanentFlux = Math.Abs(cycleResult1.IntUdt_0A)
                                                                    / _lastMeasurementResultDto.MaximalRemanentFlux;
                }
            }

            // Reset on each cycle, so the final value always comes from the current cycle.
            // Example: IntUdt_0C of 0.08 with a maximum of 0.8 gives 0.1, and it stays null until
            // MaximalRemanentFlux is known.
            _lastMeasurementResultDto.FinalRemanentFlux = null;
            _lastFinalRemanentFlux = null;

            if (_lastMeasurementResultDto.MaximalRemanentFlux != null
                && _lastMeasurementResultDto.MaximalRemanentFlux != 0)
            {
                _lastFinalRemanentFlux = Math.Abs(gotResultCycle.IntUdt_0C)
                                         / _lastMeasurementResultDto.MaximalRemanentFlux;
            }
        }

        private void UpdateChartData(GotResultWRDemagResults gotDemagResult)
        {
            var resultsModel = _resultProvider.ActualResult;

            resultsModel.Graph ??= new DemagResultGraph();


            // After the third cycle show the chart points.
            if (_lastMeasurementResultDto.CycleNr > 2
                && !_isUpdateChartDone)
            {
                var points = new List<DemagPoint>();
                foreach (var demagResults in gotDemagResult.Cycle.Header.demagResultsCycle)
                {
                    points.AddRange(demagResults.demagResultsDetails
                        .Select(CreatePoint)
                        .Where(x => x != null)
                        .Cast<DemagPoint>());
                }

                _lastMeasurementResultDto.ChartPoints = points;
                _lastMeasurementResultDto.Updatechart = true;
                _isUpdateChartDone = true;

                _resultProvider.ActualResult.Graph.Points = points;
            }
            else
            {
                _lastMeasurementResultDto.ChartPoints = new List<DemagPoint>(_actualPoints);
                // Graph is non-null here because of the ??= assignment at the top of the method.
                _resultProvider.ActualResult.Graph!.Points.AddRange(_actualPoints);
            }

            // Emptied so the same points are not added to the graph twice.
            _actualPoints.Clear();

            (_lastMeasurementResultDto.ChartXMax, _lastMeasurementResultDto.ChartYMax)
                = GetGraphXYmax(gotDemagResult);

            _resultProvider.ActualResult.Graph!.XAxisMaximum = _lastMeasurementResultDto.ChartXMax;
            _resultProvider.ActualResult.Graph.YAxisMaximum = _lastMeasurementResultDto.ChartYMax;
        }

        /// <summary>
        /// Current is rounded to 6 decimals and flux to 3 before narrowing to float, which keeps
        /// chart and stored values compact.
        /// </summary>
        private static DemagPoint? CreatePoint(GotResultWRDemagResults gotDemagResult)
        {
            if (gotDemagResult.MeasFlgs.bSkipDemag || double.IsNaN(gotDemagResult.It_end) ||
                double.IsNaN(gotDemagResult.IntUi_dt_abs))
            {
                return null;
            }

            return new DemagPoint(gotDemagResult.Cycle.Cycle,
                (float)Math.Round(gotDemagResult.It_end, 6),
                (float)Math.Round(gotDemagResult.IntUi_dt_abs, 3));
        }

        /// <summary>
        /// Axis maxima with a 10% margin and floors of 0.01 for X and 1 for Y. With fewer than four
        /// cycles, all details are scanned. Otherwise the X maximum comes from one cycle near the
        /// middle and the Y maximum from cycle index 2's IntUdt_0B. Example: NumOfCycles 12 and 5
        /// cycles give iCycle 6, then 5, idx min(4, 5) = 4, so demagResultsCycle[3] is used.
        /// </summary>
        private (float chartXMax, float chartYMax)
            GetGraphXYmax(GotResultWRDemagResults gotResultDemag)
        {
            var header = gotResultDemag.Cycle.Header;
            const double chartXmaxMinDefault = 0.01f;
            const double chartYmaxMinDefault = 1;
            const double coeficient = 1.1;

            var graphXMax = chartXmaxMinDefault;
            var graphYMax = chartYmaxMinDefault;
            var cyclesToProcess = header.demagResultsCycle.Count;

            if (cyclesToProcess < 4)
            {
                foreach (var gotCycleResult in header.demagResultsCycle)
                {
                    foreach (var gotResult in gotCycleResult.demagResultsDetails)
                    {
                        graphXMax = Math.Max(graphXMax, Math.Abs(gotResult.It_end));
                        graphYMax = Math.Max(graphYMax, Math.Abs(gotResult.IntUi_dt_abs));
                    }
                }
            }
            else
            {
                var iCycle = header.NumOfCycles / 2;
                if (header.NumOfCycles > 10)
                {
                    iCycle--;
                }

                var idx = Math.Min(cyclesToProcess - 1, iCycle);
                var gotResultCycle = header.demagResultsCycle[idx - 1];

                graphXMax = Math.Max(graphXMax,
                    gotResultCycle.demagResultsDetails.Max(x => Math.Abs(x.It_end)));

                graphYMax = Math.Max(graphYMax, Math.Abs(header.demagResultsCycle[2].IntUdt_0B));
            }

            // X is rounded to 2 decimals and Y to 1: a maximum current of 0.5 gives 0.55, and a
            // flux of 3.2 gives 3.52, rounded to 3.5.
            return ((float)Math.Round(graphXMax * coeficient, 2, MidpointRounding.AwayFromZero),
                (float)Math.Round(graphYMax * coeficient, 1, MidpointRounding.AwayFromZero));
        }

        private void ClearResults()
        {
            _resultProvider.ClearResults();
            // TotalCycles comes from the step table until the first converted cycle replaces it
            // with the header's NumOfCycles. The chart defaults match the floors used in
            // GetGraphXYmax.
            _lastMeasurementResultDto = new DemagMeasurementResultDto
            {
                TotalCycles = _actualSteps.TotalStepCount,
                StartCurrent = Settings.StartCurrent,
                ChartXMax = 0.01f,
                ChartYMax = 1,
                Updatechart = true,
            };
            _lastFinalRemanentFlux = null;
            _actualPoints.Clear();
            _isUpdateChartDone = false;

            // Send an empty result to the client.
            SendMeasurementResult(_lastMeasurementResultDto);
        }

        /// <summary>
        /// Must run after every Settings change, because Start reads only the cached step table and
        /// start current.
        /// </summary>
        private void OnUpdatedSettings()
        {
            _actualSteps = DemagHelpers.GetDemagSteps(Settings.Step);
            _actualIStart = GetDemagIStart(Settings.StartCurrent);
        }

        private static WRDemagMode GetDemagMode(string mode)
        {
            switch (mode)
            {
                case "A":
                    return WRDemagMode.PrimFlux_A;

                case "B":
                    return WRDemagMode.PrimFlux_B;

                case "C":
                    return WRDemagMode.PrimFlux_C;

                default:
                    throw new ParameterException($"Invalid mode value: {mode}. Allow is only A, B or C");
            }
        }

        private static WRPSTestCurrent GetDemagIStart(double startCurrent)
        {
            var allDemagCurrent = WRDemag.AllDemagCurrents;

            // A tolerance of double.Epsilon means only an exact match is accepted. SingleOrDefault
            // throws InvalidOperationException if more than one entry matches, and no match gives
            // the ParameterException below.
            var demagCurrent = allDemagCurrent.SingleOrDefault(x =>
                Math.Abs(x.Itest - startCurrent) < double.Epsilon);

            if (demagCurrent == null)
            {
                throw new ParameterException($"Invalid start current value: {startCurrent}.");
            }

            return demagCurrent;
        }
    }
}
