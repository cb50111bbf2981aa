/*
 * Winding resistance of an auto-transformer: measures the selected winding parts (series, common,
 * inline, ...) with the measuring mode and terminal table of the auto-transformer
 * (AutoWindingResistanceHelpers), and stores one reading per tap and phase.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceAuto.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.AutoTransformer;
using Peldetix.TestObject.AutoTransformer.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto
{
    /// <summary>
    /// Runs one WRA measurement. It checks the settings and starts the device with parameters built
    /// from them, turns incoming device results into stored readings, and applies settings updates.
    /// Readings of a run are filed in the group of the parts captured at start, keyed by the
    /// selected tap and by the phase the device reports.
    /// </summary>
    internal class WraMethod : TransformerMethodBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.WRA;
        private readonly WraResultProvider _resultProvider;
        /// <summary>
        /// The same dictionary is reused, and only the selected-measure entry is rewritten each
        /// time the state parameters are requested.
        /// </summary>
        private readonly ParametersDictionary _actualStateMethodParameters = new();
        /// <summary>
        /// Holds the parts captured when the last measurement started, so a settings change during
        /// a run does not move its results into another group.
        /// </summary>
        private AutoMeasure _measuredParts;

        public WraMethod(ILogger<WraMethod> logger, IMeasurementControl controller) : base(logger, controller)
        {
            _resultProvider = new WraResultProvider(logger);
            ActiveViewType = "WraView";
        }

        public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

        public override IResultProvider ResultProvider => _resultProvider;

        private WraMethodModel MeasurementMethod => (WraMethodModel)MeasurementInfo.MeasurementMethod;

        private WraMethodSettings Settings
        {
            get => MeasurementMethod.Settings;
            set => MeasurementMethod.Settings = value;
        }

        public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
        {
            // The kind and the concrete model type must both match, because the MeasurementMethod
            // property casts to WraMethodModel.
            if (measurementInfo.MeasurementMethod.Kind != ActualMeasurementKind || measurementInfo.MeasurementMethod is not WraMethodModel)
            {
                throw new ParameterException("Wrong measurement method.");
            }

            base.Initialize(measurementInfo, testObjectState, device);
            _resultProvider.Initialize(measurementInfo);
            SendActualState();
        }

        public override async Task LoadResultsAsync()
        {
            // Stored results are loaded into the provider first, so that the view and the settings
            // check both see them.
            await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);
            CreateAndSendViewResults();
            await CheckSettingsAsync().ConfigureAwait(false);
        }

        private void CreateAndSendViewResults()
        {
            // Creates the group for the selected measure if it does not exist yet. The view then
            // gets one row for every tap and phase, including rows still empty.
            var results = _resultProvider.GetOrCreateMeasureResults(Settings.Measure);
            SendHubMessage("WraViewResults", _resultProvider.EnumerateResults(results).ToList());
        }

        /// <summary>
        /// Uses the H side when it has more than one tap or when the X side has at most one, and
        /// the X side otherwise. This is the same rule the provider records as the group's tap
        /// changer side.
        /// </summary>
        private int SelectedTapIndex => WraHelpers.GetTapChangerSide(TransformerMethodInfo) == TapChangerSide.HSide ? HSideSelectedTapIndex : XSideSelectedTapIndex;

        protected override int GetCompletedTestCount() => _resultProvider.GetCompletedTestCount();

        protected override int CalculateTestCount() => WraHelpers.CalculateTestCount(TransformerMethodInfo);

        protected override DateTimeOffset? GetLastResultTimestamp() => _resultProvider.GetLastResultTimestamp();

        protected override bool CheckLicense() => WraHelpers.CheckLicense(Controller.GetValidOptions());

        protected override ParametersDictionary GetActualStateParameters()
        {
            _actualStateMethodParameters[WraParameterKeys.SelectedMeasureViewKey] = Settings.Measure.ToString();
            return _actualStateMethodParameters;
        }

        public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
        {
            // Starting runs synchronously, and its result is wrapped so callers can await it.
            return Task.FromResult(Start(startParameters));
        }

        private bool Start(StartMeasurementParameters startParameters)
        {
            // Returns false without throwing when the base state does not allow a start. An
            // unavailable mode or having no part selected throws instead.
            if (!CanStart)
            {
                return false;
            }

            LogMeasurementStart(startParameters);

            var mode = startParameters.Mode;
            if (!GetAvailableModes().Contains(mode))
            {
                throw new ArgumentException($"Mode not available {mode}.", nameof(mode));
            }

            if (Settings.Measure == AutoMeasure.None)
            {
                throw new ParameterException("No winding part selected.");
            }

            UpdateRecentInfo();

            _measuredParts = Settings.Measure;
            // Makes sure the group and its phase terminal configurations exist before the first
            // result arrives.
            _resultProvider.GetOrCreateMeasureResults(_measuredParts);

            var measMode = AutoWindingResistanceHelpers.GetMeasurementMode(_measuredParts, Settings.ChargeHSide);
            var current = Settings.TestCurrent;
            // The whole test current goes to one source and the other gets 0, each value passed
            // through its Verify. For example, 10 A with ChargeHSide false gives ItestH 0 and
            // ItestL 10.
            var measureParameter = new WRMeasureParameter
            {
                MeasMode = measMode,
                Caption = new mAtosCaption(WraHelpers.Shortname),
                MeasureTime = new WRMeasureSingle(),
                ItestH = WRPSTestCurrent_H.Verify(Settings.ChargeHSide ? current : 0.0),
                ItestL = WRPSTestCurrent_L.Verify(Settings.ChargeHSide ? 0.0 : current),
                GoParameter = new mAtosGoParameter(WraHelpers.Shortname, mode, true),
                StabilityAssistant = new WRStabilityAssistant(Settings.StabilityCondition),
                TempCalc = TemperatureHelpers.GetTempCalc(Settings.TemperatureSettings),
                TimeOffset = new WRTimeOffset(0, 0),
                Nameplate = WindingResistanceHelpers.GetNameplate(MeasurementInfo),
                TapChanger = WindingResistanceHelpers.GetTapChanger(TransformerMethodInfo, true)
            };

            // Terminal combinations for the device come from the connection of the captured parts.
            var trafoCombinationsKz = TransformerMethodInfo.GetWrTrafoCombinationsKz(AutoWindingResistanceHelpers.GetConnection(_measuredParts));
            return Device.StartWRMeasure(DeviceControlDev.eWRMeasureMode.Trafo_VG, measureParameter, trafoCombinationsKz);
        }

        protected override async Task ProcessResultAsync(GotResult measurementResult)
        {
            // Results of another type, or results without a phase, are ignored, because readings
            // are keyed by phase.
            if (measurementResult is not GotResultWR wrResult || string.IsNullOrEmpty(wrResult.Phase))
            {
                return;
            }

            try
            {
                LogResultInfo($"### New Result WRA: RelTime_ms={wrResult.RelTime_ms}, Phase='{wrResult.Phase}', Flags='{wrResult.MeasFlgs}'");

                var tasks = new List<Task>();
                // The empty, cleared result that opens each phase drops the earlier reading.
                if (wrResult.MeasFlgs.bClear)
                {
                    // Nothing is saved at this point; the removal is persisted the next time the
                    // results are saved.
                    _resultProvider.GetOrCreateMeasureResults(_measuredParts).Results.Remove(WraResult.CreateKey(SelectedTapIndex, wrResult.Phase));
                    return;
                }

                if (wrResult.MeasFlgs.bShow || wrResult.MeasFlgs.bStore)
                {
                    // A shown result is always sent to the view. Only a stored result with at
                    // least one resistance replaces the entry for this tap and phase and triggers
                    // a save.
                    var result = WraHelpers.CreateResult(wrResult, _measuredParts, SelectedTapIndex, wrResult.Phase);
                    if (wrResult.MeasFlgs.bStore && (result.ActualResistancePart1.HasValue || result.ActualResistancePart2.HasValue))
                    {
                        _resultProvider.GetOrCreateMeasureResults(_measuredParts).Results[result.Key] = result;
                        tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
                    }

                    SendHubMessage("WraResult", result);
                    LogResultSent(result);
                }

                if (wrResult.MeasFlgs.bLast)
                {
                    // The last result of the run updates the inspection's completed count and last
                    // test time, and resends the full table.
                    tasks.Add(UpdateAndSaveInspectionAsync());
                    CreateAndSendViewResults();
                }

                // The saves run concurrently, and any failure ends up in the catch below, where it
                // is logged and not rethrown.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Unable to process WRA results.");
            }
        }

        private Task UpdateAndSaveInspectionAsync()
        {
            // Counts readings that have a timestamp across every group of parts, not only the
            // current group.
            MeasurementMethod.TestsCompleted = GetCompletedTestCount();
            MeasurementMethod.LastTestTime = GetLastResultTimestamp();
            return SaveInspectionAsync();
        }

        public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
        {
            if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not WraSettingsUpdateDto wraSettingsUpdate)
            {
                throw new ParameterException("Wrong measurement settings.");
            }

            var areResultsUpdated = false;
            var isInspectionUpdated = false;
            if (wraSettingsUpdate.Settings != null)
            {
                // If the caller has not decided about deletion, results already exist and the
                // temperature settings differ, the update is refused with false and nothing is
                // changed.
                if (!settingsUpdate.DeleteExistingResults.HasValue
                    && GetLastResultTimestamp().HasValue
                    && WraHelpers.DoesNewSettingsInvalidateResults(Settings, wraSettingsUpdate.Settings))
                {
                    return false;
                }

                // Choosing to keep the results stamps the results document with the current time,
                // and the document is then saved.
                if (settingsUpdate.DeleteExistingResults == false)
                {
                    _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                    areResultsUpdated = true;
                }

                Settings = wraSettingsUpdate.Settings;
                isInspectionUpdated = true;
            }

            // Deletion empties the readings of every group but keeps the groups. It applies even
            // when no new settings were sent.
            if (settingsUpdate.DeleteExistingResults == true)
            {
                _resultProvider.ClearResults();
                areResultsUpdated = true;
                isInspectionUpdated = true;
            }

            // The state and the view are resent even when nothing changed.
            SendActualState();
            CreateAndSendViewResults();

            var tasks = new List<Task>();
            if (areResultsUpdated)
            {
                tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
            }

            if (isInspectionUpdated)
            {
                tasks.Add(UpdateAndSaveInspectionAsync());
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
            return true;
        }
    }
}
