/*
 * Winding resistance test: measures the selected phases of the selected connection alternative at
 * the actual taps with the driver's vector-group procedure (Trafo_VG), and stores every stored
 * reading in the side result of its side, tap and phase.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;

namespace Peldetix.MeasurementMethod.WindingResistance
{
    /// <summary>
    /// Runs winding resistance measurements for one selected connection alternative at a time. A
    /// start hands the settings and that connection to the driver. Each driver result is then
    /// routed by its flags into clearing, showing, storing or finishing. The result provider holds
    /// the stored side results, and actual state and view results are resent to the client after
    /// each change.
    /// </summary>
    internal class WrMethod : TransformerMethodBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.WindingResistance;
        private const string ConnectionParameterKey = "connection";
        private readonly WrResultProvider _resultProvider;
        /// <summary>
        /// A reused dictionary that carries the current selected connection under the connection
        /// key.
        /// </summary>
        private readonly ParametersDictionary _actualStateMethodParameters = new();
        /// <summary>
        /// Set in Initialize to the first connection alternative (the enum default when there are
        /// none) and changed afterwards only through SelectConnection.
        /// </summary>
        private Transformer.ePPPN _selectedConnection;

        public WrMethod(ILogger<WrMethod> logger, IMeasurementControl controller) : base(logger, controller)
        {
            _resultProvider = new WrResultProvider(logger);
            ActiveViewType = WrConstants.WrView;
        }

        public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

        public override IResultProvider ResultProvider => _resultProvider;

        private WrMethodModel MeasurementMethod => (WrMethodModel)MeasurementInfo.MeasurementMethod;

        private WrMethodSettings Settings
        {
            get => MeasurementMethod.Settings;
            set => MeasurementMethod.Settings = value;
        }

        public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
        {
            // Both the kind and the concrete model type are checked, because the MeasurementMethod
            // property casts the stored method to WrMethodModel.
            if (measurementInfo.MeasurementMethod.Kind != ActualMeasurementKind || measurementInfo.MeasurementMethod is not WrMethodModel)
            {
                throw new ParameterException("Wrong measurement method.");
            }

            base.Initialize(measurementInfo, testObjectState, device);

            // The provider must be initialized before any view results are built, and the state
            // sent afterwards already carries the default connection.
            _resultProvider.Initialize(measurementInfo);
            _selectedConnection = TransformerMethodInfo.ConnectionAlternatives.FirstOrDefault();

            SendActualState();
        }

        public override async Task LoadResultsAsync()
        {
            // Results are loaded into the provider before view results are built from them, and
            // the settings check runs only after that.
            await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);

            CreateAndSendViewResults();

            await CheckSettingsAsync().ConfigureAwait(false);
        }

        private void CreateAndSendViewResults()
        {
            // The view results depend on the active view type, the selected connection and the
            // currently selected tap of each side.
            SendHubMessage("WrViewResults", _resultProvider.CreateViewResults(ActiveViewType, _selectedConnection, HSideSelectedTapIndex, XSideSelectedTapIndex));
        }

        protected override int GetCompletedTestCount() => _resultProvider.GetCompletedTestCount();

        protected override int CalculateTestCount() => WrHelpers.CalculateTestCount(TransformerMethodInfo);

        protected override DateTimeOffset? GetLastResultTimestamp() => _resultProvider.GetLastResultTimestamp();

        protected override bool CheckLicense() => WrHelpers.CheckLicense(Controller.GetValidOptions());

        protected override ParametersDictionary GetActualStateParameters()
        {
            // The enum name is written on each call, so the parameters always match the selection
            // at that moment.
            _actualStateMethodParameters[ConnectionParameterKey] = _selectedConnection.ToString();
            return _actualStateMethodParameters;
        }

        public override bool UpdateView(MeasurementViewUpdate viewUpdate)
        {
            // An empty view type keeps the current view. The connection parameter is applied
            // either way, and both state and results are resent.
            if (!string.IsNullOrEmpty(viewUpdate.ViewType))
            {
                ActiveViewType = viewUpdate.ViewType;
            }

            SelectConnection(viewUpdate.Parameters.GetOrDefault<string?>(ConnectionParameterKey, null));
            SendActualState();
            CreateAndSendViewResults();
            return true;
        }

        public override void PrintActualView(Peldetix.Device.Driver.Lib.Printer.IPrinter printer)
        {
            // The supplied sides are derived from the selected connection, so a one-sided H
            // alternative prints only the H side.
            _resultProvider.ThermalPrint(printer, GetDefaultPrintParameters(), new WrPrintViewParameters
            {
                SelectedConnectionAlternative = _selectedConnection,
                SelectedPowerSupplyMode = WrPrintViewParameters.GetPowerSupplyMode(_selectedConnection)
            });
        }

        /// <summary>
        /// A connection that is not one of the transformer's alternatives leaves the selection as it is.
        /// </summary>
        private void SelectConnection(string? connectionName)
        {
            // The current selection is passed as the lookup's fallback, and a result outside the
            // transformer's alternatives is discarded below.
            var connection = ConnectionHelpers.GetConnection(connectionName ?? string.Empty, _selectedConnection);
            if (TransformerMethodInfo.ConnectionAlternatives.Contains(connection))
            {
                _selectedConnection = connection;
            }
        }

        public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
        {
            // The start runs synchronously; the returned task is already completed.
            return Task.FromResult(Start(startParameters));
        }

        private bool Start(StartMeasurementParameters startParameters)
        {
            // A start refused by CanStart returns false without logging or throwing.
            if (!CanStart)
            {
                return false;
            }

            LogMeasurementStart(startParameters);

            var mode = startParameters.Mode;
            // An unavailable mode throws, unlike a refused start, which only returns false.
            if (!GetAvailableModes().Contains(mode))
            {
                throw new ArgumentException($"Mode not available {mode}.", nameof(mode));
            }

            // A connection given in the start parameters replaces the view selection before the
            // measurement mode is derived from it.
            SelectConnection(startParameters.Parameters.GetOrDefault<string?>(ConnectionParameterKey, null));

            UpdateRecentInfo();

            // The measurement mode follows the connection (both sides, H only or X only).
            // Nameplate and tap changer are added next because CreateMeasureParameter leaves them
            // out.
            var measureParameter = WrHelpers.CreateMeasureParameter(Settings, GetMeasurementMode(_selectedConnection), "WR", mode);
            measureParameter.Nameplate = WindingResistanceHelpers.GetNameplate(MeasurementInfo);
            measureParameter.TapChanger = WindingResistanceHelpers.GetTapChanger(TransformerMethodInfo, true);

            // The driver receives the combinations of the selected connection and runs the
            // vector-group procedure over them.
            var trafoCombinationsKz = TransformerMethodInfo.GetWrTrafoCombinationsKz(_selectedConnection);

            return Device.StartWRMeasure(eWRMeasureMode.Trafo_VG, measureParameter, trafoCombinationsKz);
        }

        /// <summary>
        /// Both sides of a two-sided connection are charged together; a one-sided connection only
        /// charges and measures its own side.
        /// </summary>
        internal static mAtosMeasMode GetMeasurementMode(Transformer.ePPPN connection)
        {
            bool hSide = ConnectionHelpers.GetSideConnection(connection, true) != ConnectionHelpers.NoSideConnection;
            bool xSide = ConnectionHelpers.GetSideConnection(connection, false) != ConnectionHelpers.NoSideConnection;
            // For example, a connection with an H part and no X part gives H_h_. A connection with
            // neither part also falls through to _L_l, the X-only mode.
            return hSide && xSide ? mAtosMeasMode.HLhl : hSide ? mAtosMeasMode.H_h_ : mAtosMeasMode._L_l;
        }

        protected override async Task ProcessResultAsync(GotResult measurementResult)
        {
            // Results of other measurement types are ignored.
            if (measurementResult is not GotResultWR wrResult)
            {
                return;
            }

            try
            {
                LogResultInfo($"### New Result WR: RelTime_ms={wrResult.RelTime_ms}, Phase='{wrResult.Phase}', Flags='{wrResult.MeasFlgs}', CH1_R={wrResult.CHR_1?.R:G6}, CH2_R={wrResult.CHR_2?.R:G6}");

                // As used below, WR_R1valid marks a valid H side channel (CHR_1) and WR_R2valid a
                // valid X side channel (CHR_2).
                var measMode = wrResult.MeasParameter?.MeasMode;
                var tasks = new List<Task>();

                // The driver opens every phase of a run with an empty, cleared result: the earlier
                // reading of that tap and phase is dropped on the measured sides.
                if (wrResult.MeasFlgs.bClear)
                {
                    foreach (bool isHSide in new[] { true, false })
                    {
                        // Only the sides this run measures lose their reading, keyed by that
                        // side's selected tap and the result's phase.
                        bool isMeasured = isHSide ? measMode?.WR_R1valid == true : measMode?.WR_R2valid == true;
                        if (isMeasured && _resultProvider.SideResultsForConnectionExists(isHSide, _selectedConnection))
                        {
                            _resultProvider.GetSideResultsForConnection(isHSide, _selectedConnection).Results
                                .Remove(WrResult.CreateKey(isHSide ? HSideSelectedTapIndex : XSideSelectedTapIndex, wrResult.Phase));
                        }
                    }

                    // A clear result carries no reading, so nothing is shown, stored or saved, and
                    // its bLast flag is not handled either.
                    return;
                }

                // A show-only result is sent to the client but not kept. With bStore set, it
                // replaces the stored reading, and the whole actual result is saved.
                if (wrResult.MeasFlgs.bShow || wrResult.MeasFlgs.bStore)
                {
                    var results = new List<WrMeasurementResultDto>();
                    if (measMode?.WR_R1valid == true)
                    {
                        results.Add(_resultProvider.AddResult(true, _selectedConnection, HSideSelectedTapIndex, wrResult.Phase, wrResult.CHR_1, wrResult, wrResult.MeasFlgs.bStore));
                    }

                    if (measMode?.WR_R2valid == true)
                    {
                        results.Add(_resultProvider.AddResult(false, _selectedConnection, XSideSelectedTapIndex, wrResult.Phase, wrResult.CHR_2, wrResult, wrResult.MeasFlgs.bStore));
                    }

                    foreach (var result in results)
                    {
                        SendHubMessage("WrResult", result);
                        LogResultSent(result);
                    }

                    if (wrResult.MeasFlgs.bStore)
                    {
                        tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
                    }
                }

                // After the last result of a run, the test count and last test time are refreshed
                // and saved, and the full view results are resent.
                if (wrResult.MeasFlgs.bLast)
                {
                    tasks.Add(UpdateAndSaveInspectionAsync());
                    CreateAndSendViewResults();
                }

                // Saving the results and the inspection run concurrently. Any failure lands in the
                // catch and is only logged, so no exception leaves this method.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Unable to process WR results.");
            }
        }

        private Task UpdateAndSaveInspectionAsync()
        {
            // Both values are recalculated from the stored results, so the inspection reflects
            // clears and replacements.
            MeasurementMethod.TestsCompleted = GetCompletedTestCount();
            MeasurementMethod.LastTestTime = GetLastResultTimestamp();
            return SaveInspectionAsync();
        }

        public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
        {
            if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not WrSettingsUpdateDto wrSettingsUpdate)
            {
                throw new ParameterException("Wrong measurement settings.");
            }

            var isInspectionUpdated = false;
            var areResultsUpdated = false;

            if (wrSettingsUpdate.Settings != null)
            {
                // Results that the new settings invalidate need a decision of the client first.
                if (!settingsUpdate.DeleteExistingResults.HasValue
                    && GetLastResultTimestamp().HasValue
                    && WrHelpers.DoesNewSettingsInvalidateResults(Settings, wrSettingsUpdate.Settings))
                {
                    // Returning false changes nothing, and the client can resend with
                    // DeleteExistingResults set. No decision is needed when there are no results
                    // yet or when the temperature settings are unchanged.
                    return false;
                }

                // Keeping the results is recorded as a timestamp on the actual result, which
                // therefore has to be saved.
                if (settingsUpdate.DeleteExistingResults == false)
                {
                    _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                    areResultsUpdated = true;
                }

                Settings = wrSettingsUpdate.Settings;
                isInspectionUpdated = true;
            }

            // Deletion applies even without new settings: every stored result is cleared, and both
            // results and inspection are saved again.
            if (settingsUpdate.DeleteExistingResults == true)
            {
                _resultProvider.ClearResults();
                areResultsUpdated = true;
                isInspectionUpdated = true;
            }

            // State and view results are sent before the saves are awaited.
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
