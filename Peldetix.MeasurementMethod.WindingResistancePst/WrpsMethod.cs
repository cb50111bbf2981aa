/*
 * Winding resistance of a phase-shifting transformer: measures the winding pair selected in the
 * view (source side, load side or source to load, ePPPN.PST_*) at the actual tap with the driver's
 * vector-group procedure and stores one reading per tap and phase of the pair.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistance;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistancePst.DbModels;
using Peldetix.MeasurementMethod.WindingResistancePst.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistancePst
{
    /// <summary>
    /// Drives one test session: Initialize binds the method document, result provider and view;
    /// LoadResultsAsync fills results and sends the table; StartAsync hands a vector-group
    /// measurement of the selected pair to the device; ProcessResultAsync files each device reading
    /// under the pair fixed at start; UpdateSettingsAsync replaces settings and may clear results;
    /// OnLeaveMethodAsync copies the view settings back into the method document.
    /// </summary>
    internal class WrpsMethod : TransformerMethodBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.WrpsResistance;
        /// <summary>
        /// One key names the winding pair in view updates, start parameters and the actual state
        /// sent out, with values written as the ePPPN member name.
        /// </summary>
        private const string ConnectionParameterKey = "connection";
        private readonly WrpsResultProvider _resultProvider;
        /// <summary>
        /// Reused on each actual-state call; only the connection entry is written.
        /// </summary>
        private readonly ParametersDictionary _actualStateMethodParameters = new();
        /// <summary>
        /// Set in Initialize; every member that reads _view needs Initialize to have run first.
        /// </summary>
        private WrpsMethodView _view = null!;
        /// <summary>
        /// Pair fixed when a measurement starts; incoming readings are filed under it rather than
        /// under the view's current selection, so switching the view mid-measurement does not move
        /// readings to another pair.
        /// </summary>
        private Transformer.ePPPN _measuredConnection;

        public WrpsMethod(ILogger<WrpsMethod> logger, IMeasurementControl controller) : base(logger, controller)
        {
            _resultProvider = new WrpsResultProvider(logger);
            ActiveViewType = "WrpsView";
        }

        public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

        public override IResultProvider ResultProvider => _resultProvider;

        /// <summary>
        /// The cast holds because Initialize rejects any method document that is not a
        /// WrpsMethodModel.
        /// </summary>
        private WrpsMethodModel MeasurementMethod => (WrpsMethodModel)MeasurementInfo.MeasurementMethod;

        private WrMethodSettings Settings
        {
            get => MeasurementMethod.Settings;
            set => MeasurementMethod.Settings = value;
        }

        public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
        {
            if (measurementInfo.MeasurementMethod.Kind != ActualMeasurementKind || measurementInfo.MeasurementMethod is not WrpsMethodModel)
            {
                throw new ParameterException("Wrong measurement method.");
            }

            base.Initialize(measurementInfo, testObjectState, device);
            _resultProvider.Initialize(measurementInfo);
            // The view works on a copy, so its selections reach the stored method document only
            // when OnLeaveMethodAsync copies them back.
            var viewSettings = MeasurementMethod.ViewSettings != null ? new WrpsMethodViewSettings(MeasurementMethod.ViewSettings) : new WrpsMethodViewSettings();
            _view = new WrpsMethodView(_resultProvider.ConnectionAlternatives, viewSettings);
            _view.SelectConnection(_resultProvider.ConnectionAlternatives[0]);
            _view.SelectConnection(viewSettings.SelectedConnectionEnum);
            SendActualState();
        }

        public override async Task LoadResultsAsync()
        {
            // Results are loaded before the table is sent, and the settings check runs only after
            // both.
            await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);
            CreateAndSendViewResults();
            await CheckSettingsAsync().ConfigureAwait(false);
        }

        private void CreateAndSendViewResults()
        {
            SendHubMessage("WrpsViewResults", _resultProvider.EnumerateResults(_view.SelectedConnection).ToList());
        }

        protected override int GetCompletedTestCount() => _resultProvider.GetCompletedTestCount();

        /// <summary>
        /// Example: an H side with neutral, an X side without, three H taps, one X tap and three
        /// phases give the pairs RH_PP, RH_PN, RX_PP and RHX, so 9 + 9 + 3 + 9 = 30 tests; RHX
        /// counts H-side taps.
        /// </summary>
        protected override int CalculateTestCount() => WrpsHelpers.CalculateTestCount(TransformerMethodInfo);

        protected override DateTimeOffset? GetLastResultTimestamp() => _resultProvider.GetLastResultTimestamp();

        protected override bool CheckLicense() => WrpsHelpers.CheckLicense(Controller.GetValidOptions());

        protected override ParametersDictionary GetActualStateParameters()
        {
            _actualStateMethodParameters[ConnectionParameterKey] = _view.SelectedConnection.ToString();
            return _actualStateMethodParameters;
        }

        public override bool UpdateView(MeasurementViewUpdate viewUpdate)
        {
            // Without a connection parameter the selection is kept; state and table are sent again
            // in either case.
            var connectionName = viewUpdate.Parameters.GetOrDefault<string?>(ConnectionParameterKey, null);
            if (connectionName != null)
            {
                _view.SelectConnection(ConnectionHelpers.GetConnection(connectionName, _view.SelectedConnection));
            }

            SendActualState();
            CreateAndSendViewResults();
            return true;
        }

        public override Task OnLeaveMethodAsync()
        {
            // View settings are copied into the method document before the inspection is saved, so
            // they are part of what SaveInspectionAsync stores.
            MeasurementMethod.ViewSettings = new WrpsMethodViewSettings(_view.ViewSettings);
            return SaveInspectionAsync();
        }

        public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
        {
            return Task.FromResult(Start(startParameters));
        }

        private bool Start(StartMeasurementParameters startParameters)
        {
            // A start that CanStart refuses returns false without logging or touching the device;
            // an unavailable mode throws instead.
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

            // A connection in the start parameters switches the view's pair before the measurement
            // is set up.
            var connectionName = startParameters.Parameters.GetOrDefault<string?>(ConnectionParameterKey, null);
            if (connectionName != null)
            {
                _view.SelectConnection(ConnectionHelpers.GetConnection(connectionName, _view.SelectedConnection));
            }

            UpdateRecentInfo();

            _measuredConnection = _view.SelectedConnection;
            // Example: PST_RX_PP or PST_RX_PN maps to RX and the X-side mode _L_l; the RH pairs
            // and RHX use H_h_.
            var measureParameter = WrHelpers.CreateMeasureParameter(Settings, WrpsHelpers.GetMeasurementMode(_view.ActiveMeasure), WrpsHelpers.Shortname, mode);
            measureParameter.Nameplate = WindingResistanceHelpers.GetNameplate(MeasurementInfo);
            measureParameter.TapChanger = WindingResistanceHelpers.GetTapChanger(TransformerMethodInfo, true);

            // The device runs the pair's winding combinations from GetWrTrafoCombinationsKz in
            // Trafo_VG mode; its returned flag becomes the result of StartAsync.
            return Device.StartWRMeasure(DeviceControlDev.eWRMeasureMode.Trafo_VG, measureParameter, TransformerMethodInfo.GetWrTrafoCombinationsKz(_measuredConnection));
        }

        protected override async Task ProcessResultAsync(GotResult measurementResult)
        {
            // Readings of another type or without a phase are dropped, since the phase is part of
            // each result key.
            if (measurementResult is not GotResultWR wrResult || string.IsNullOrEmpty(wrResult.Phase))
            {
                return;
            }

            try
            {
                LogResultInfo($"### New Result WRPS: RelTime_ms={wrResult.RelTime_ms}, Phase='{wrResult.Phase}', Flags='{wrResult.MeasFlgs}'");

                var tasks = new List<Task>();
                // Null when the pair has no entry in the results document; then no reading is
                // stored or sent.
                var side = _resultProvider.GetSideResults(_measuredConnection);
                // The empty, cleared result that opens each phase drops the earlier reading.
                if (wrResult.MeasFlgs.bClear)
                {
                    // The key uses the side's currently selected tap, so the cleared slot is the
                    // one the following reading of that phase will fill.
                    side?.Results.Remove(WrResult.CreateKey(side.IsHSide ? HSideSelectedTapIndex : XSideSelectedTapIndex, wrResult.Phase));
                    return;
                }

                var measMode = wrResult.MeasParameter?.MeasMode;
                // Resistance comes from channel 1 when R1 is flagged valid, else from channel 2
                // when R2 is; with neither, or without a measurement parameter, no result is
                // built.
                var channel = measMode?.WR_R1valid == true ? wrResult.CHR_1 : measMode?.WR_R2valid == true ? wrResult.CHR_2 : null;
                // bShow alone sends the reading to the client without storing it; bStore also
                // writes it into the side results and saves the results document.
                if (side != null && channel != null && (wrResult.MeasFlgs.bShow || wrResult.MeasFlgs.bStore))
                {
                    var result = new WrResult
                    {
                        Timestamp = DateTimeOffset.Now,
                        WindingIndex = side.IsHSide ? TransformerMethodInfo.HSideWindingIndex : TransformerMethodInfo.XSideWindingIndex,
                        TapIndex = side.IsHSide ? HSideSelectedTapIndex : XSideSelectedTapIndex,
                        Phase = wrResult.Phase,
                        ITest = channel.I,
                        ActualResistance = channel.R,
                        Temperatures = wrResult.TempsMeasured.ToArray(),
                        CalculatedTemperature = wrResult.Tempcalc
                    };

                    if (wrResult.MeasFlgs.bStore)
                    {
                        // A later stored reading of the same tap and phase replaces the earlier
                        // one.
                        side.Results[result.Key] = result;
                        tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
                    }

                    SendHubMessage("WrpsResult", result);
                    LogResultSent(result);
                }

                // The last reading of a run refreshes the completed-test count and last test time,
                // saves the inspection and resends the full table of the pair selected in the
                // view.
                if (wrResult.MeasFlgs.bLast)
                {
                    tasks.Add(UpdateAndSaveInspectionAsync());
                    CreateAndSendViewResults();
                }

                // Save failures surface here and, like any other exception in this method, are
                // logged instead of thrown.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Unable to process WRPS results.");
            }
        }

        private Task UpdateAndSaveInspectionAsync()
        {
            MeasurementMethod.TestsCompleted = GetCompletedTestCount();
            MeasurementMethod.LastTestTime = GetLastResultTimestamp();
            return SaveInspectionAsync();
        }

        public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
        {
            if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not WrpsSettingsUpdateDto wrpsSettingsUpdate)
            {
                throw new ParameterException("Wrong measurement settings.");
            }

            var areResultsUpdated = false;
            var isInspectionUpdated = false;
            if (wrpsSettingsUpdate.Settings != null)
            {
                // Example: readings exist, DeleteExistingResults is null and the new settings
                // invalidate the readings; nothing changes and false is returned. Without stored
                // readings the settings are applied directly.
                if (!settingsUpdate.DeleteExistingResults.HasValue
                    && GetLastResultTimestamp().HasValue
                    && WrHelpers.DoesNewSettingsInvalidateResults(Settings, wrpsSettingsUpdate.Settings))
                {
                    return false;
                }

                // Keeping results under changed settings is recorded as a timestamp on the results
                // document, which then needs saving.
                if (settingsUpdate.DeleteExistingResults == false)
                {
                    _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                    areResultsUpdated = true;
                }

                Settings = wrpsSettingsUpdate.Settings;
                isInspectionUpdated = true;
            }

            // Deleting clears the readings of all pairs whether or not new settings were sent, and
            // also refreshes the inspection's counts.
            if (settingsUpdate.DeleteExistingResults == true)
            {
                _resultProvider.ClearResults();
                areResultsUpdated = true;
                isInspectionUpdated = true;
            }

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

            // True is returned even when the update carried neither settings nor a delete request;
            // then nothing is saved.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            return true;
        }
    }
}
