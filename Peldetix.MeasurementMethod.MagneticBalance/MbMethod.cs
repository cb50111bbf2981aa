/*
 * Runs the magnetic balance test for one inspection. `Initialize` must come first: it checks the
 * method model, prepares the result provider and publishes the view state. `Start` sends a
 * ratio-style measurement to the device, and results come back through `ProcessResultAsync`. That
 * method stores each reading in the provider's `ActualResult`, recomputes imbalance on the last
 * reading, pushes live results to the hub and saves results and inspection data. The view settings
 * are held in a working copy (`_actualViewSettings`) and copied back into the stored method model
 * whenever the inspection is saved.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    using Peldetix.Device.Driver.Lib.Printer;
    using Peldetix.Device.Driver.DrabeDex.DeviceControl;
    using Peldetix.Device.Driver.DrabeDex.Devices;
    using Peldetix.Device.Driver.DrabeDex.Format;
    using Peldetix.Device.TransformerTable.Transformer;
    using Peldetix.Measurement.DbModels;
    using Peldetix.MeasurementMethod.Contracts;
    using Peldetix.MeasurementMethod.Dtos;
    using Peldetix.MeasurementMethod.MagneticBalance.DbModels;
    using Peldetix.MeasurementMethod.MagneticBalance.Dtos;
    using Peldetix.MeasurementMethod.MagneticBalance.Report;
    using Peldetix.Service.Models;
    using Peldetix.TestObject;

    internal class MbMethod : TransformerMethodBase
    {
        private const MeasurementKind OwnMeasurementKind = MeasurementKind.MB;

        private readonly MbResultProvider           _resultProvider;
        /// <summary>
        /// Holds the state parameters returned by `GetActualStateParameters`; `mbDisplayVoltage` is
        /// written here during `CheckViewSettings`.
        /// </summary>
        private readonly ParametersDictionary _actualStateMethodParameters = new ();

        /// <summary>
        /// Working copy of the view settings, edited by the UI and copied into the stored model on
        /// save.
        /// </summary>
        private MbMethodViewSettings _actualViewSettings = new ();

        public MbMethod(ILogger<MbMethod> logger, IMeasurementControl controller)
            : base(logger, controller)
        {
            // The provider is created here but cannot be used until `Initialize` hands it the
            // measurement info.
            _resultProvider    = new MbResultProvider(logger);
            ActiveViewType     = "MagneticBalanceView";
            IsContinuousAvailable = false;
        }

        public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

        public override IResultProvider ResultProvider => _resultProvider;

        /// <summary>
        /// The cast cannot fail after `Initialize`, which rejects any method that is not an
        /// `MbMethodModel`.
        /// </summary>
        private MbMethodModel MeasurementMethod => (MbMethodModel) MeasurementInfo.MeasurementMethod;

        private MbMethodSettings Settings => MeasurementMethod.Settings;

        public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
        {
            // Both the kind and the concrete model type must match; either mismatch throws before
            // any state is changed.
            if(measurementInfo.MeasurementMethod.Kind != MeasurementKind.MB || measurementInfo.MeasurementMethod is not MbMethodModel)
                throw new ParameterException("Wrong measurement method.");

            base.Initialize(measurementInfo, testObjectState, device);

            _resultProvider.Initialize(measurementInfo);
            // View settings must be loaded before `SendActualState` so that the state sent
            // includes the display-voltage flag.
            CheckViewSettings();
            SendActualState();
        }

        private void CheckViewSettings()
        {
            if(MeasurementMethod.ViewSettings != null)
            {
                // Copies the stored settings through the copy constructor so that later UI edits
                // do not alter the stored model until it is saved.
                _actualViewSettings = new MbMethodViewSettings(MeasurementMethod.ViewSettings);
            }

            _actualStateMethodParameters["mbDisplayVoltage"] = _actualViewSettings.DisplayVoltage;
        }

        public override async Task LoadResultsAsync()
        {
            await Controller.LoadResultsAsync(_resultProvider)
                               .ConfigureAwait(false);
            // The view is sent only after loading, so the UI receives the stored results before
            // the settings check runs.
            CreateAndSendViewResults();
            await CheckSettingsAsync()
                  .ConfigureAwait(false);
        }

        protected override int GetCompletedTestCount() => _resultProvider.GetCompletedTestCount();

        protected override int CalculateTestCount()
        {
            return MbHelpers.CalculateTestCount(TransformerMethodInfo);
        }

        protected override DateTimeOffset? GetLastResultTimestamp()
        {
            return _resultProvider.GetLastResultTimestamp();
        }

        protected override bool CheckLicense()
        {
            return MbHelpers.CheckLicense(Controller.GetValidOptions());
        }

        public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
        {
            // The device start is synchronous, so its result is wrapped in a completed task.
            return Task.FromResult(Start(startParameters));
        }

        private bool Start(StartMeasurementParameters startParameters)
        {
            TrafoCombinationsKZ FindMagneticBalanceTrafoCombinationsKz()
            {
                // Picks the device wiring from the transformer's combination, vector group and
                // delta flag.
                return DeviceControlDev.FindOptimalMagBalanceConfiguration(TransformerMethodInfo.TrafoCombination,
                                                                           TransformerMethodInfo.VectorGroup,
                                                                           TransformerMethodInfo.IsDelta13);
            }

            // Returns false without logging or touching the device when the base class reports
            // that a start is not allowed.
            if(!CanStart)
                return false;

            LogMeasurementStart(startParameters);
            UpdateRecentInfo();

            string mode = startParameters.Mode;
            // An unknown mode throws rather than returning false, so callers can tell an invalid
            // request apart from a refused start.
            if(!GetAvailableModes()
                .Contains(mode))
            {
                throw new ArgumentException("Mode not available " + mode + '.', nameof(mode));
            }

            // Test frequency and voltage come from the stored method settings; these are the two
            // values whose change invalidates results.
            var trFrequency = new TRFrequency(Settings.Frequency);
            var trTestVoltage = new TRTestVoltage(Settings.Voltage, trFrequency);

            var trMeasureParameter = new TRMeasureParameter
                                     {
                                         MeasureTime   = TRMeasureTime.SingleNormal,
                                         TRMeasureSetup = TRMeasureSetup.TR_Hh_HiZ,
                                         Freq          = trFrequency,
                                         TRMeasMode    = TRMeasureMode.Ratio,
                                         GainN         = TRGainMode.Gain_Nauto,
                                         GainX         = TRGainMode.Gain_Xauto,
                                         GainI         = TRGainMode.Gain_Itauto,
                                         TRTestVolt    = trTestVoltage,
                                         GoParameter   = new mAtosGoParameter("Go", mode, true)
                                     };

            // The return value is the device's own report of whether the measurement started.
            return Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.Measure_MagBalance,
                                           trMeasureParameter,
                                           FindMagneticBalanceTrafoCombinationsKz());
        }

        protected override async Task ProcessResultAsync(GotResult measurementResult)
        {
           // Ignores anything that is not a turns-ratio result in magnetic balance AC mode.
           if(measurementResult is not GotResultTR
               {
                   ACMode: GotResultTR.eACMode.RatioMagBal
               } mbResult)
               return;

           try
           {
               LogResultInfo($"### New Result {MbHelpers.Shortname}: RelTime_ms={mbResult.RelTime_ms}, Phase='{mbResult.Phase}', Flags='{mbResult.MeasFlgs}', Time={mbResult.Time}, Voltage100={mbResult.U1.Magnitude}, Voltage={mbResult.U2.Magnitude}, VoltageRelative={mbResult.U2_U1.Real}, ITest={mbResult.Itavg}");

               // A phase of "A.C" gives phaseA "A" and phaseB "C"; a phase without a dot gives an
               // empty phaseB.
               string[] phases = mbResult.Phase.Split('.');
               string phaseA = phases[0];
               string phaseB = phases.Length > 1 ? phases[1] : string.Empty;

               // A clear result removes the pair's stored readings and sends only phaseA's result.
               // It may save, then returns, so the show and last flags are not processed for this
               // message.
               if(mbResult.MeasFlgs.bClear)
               {
                   _resultProvider.ClearResults(phaseA, phaseB);
                   SendMeasurementResult(_resultProvider.CreatePhaseMeasurementResult(phaseA, phaseB));

                   if(mbResult.MeasFlgs.bStore)
                       await SaveResultsAsync(_resultProvider.ActualResult).ConfigureAwait(false);

                   return;
               }

               // A message with show, store and last all false changes nothing and sends nothing.
               if(mbResult is not { MeasFlgs: { bShow: false, bStore: false, bLast: false } })
               {
                   // A NaN ratio is not stored, but the message can still trigger sending, saving
                   // or the imbalance update.
                   if(!double.IsNaN(mbResult.U2_U1.Real))
                   {
                       UpdateNewResult(mbResult);
                   }

                   if(mbResult.MeasFlgs.bLast)
                   {
                       // Imbalance is recomputed before the send below, so the last message
                       // already carries the final figure.
                       _resultProvider.UpdateImbalance();
                   }

                   SendMeasurementResult(_resultProvider.CreatePhaseMeasurementResult(phaseA, phaseB));
                   var tasks = new List<Task>();
                   if(mbResult.MeasFlgs.bStore)
                   {
                       // Saving results and saving the inspection run concurrently.
                       tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
                   }
                   if(mbResult.MeasFlgs.bLast)
                   {
                       tasks.Add(UpdateAndSaveInspectionAsync());
                   }

                   await Task.WhenAll(tasks).ConfigureAwait(false);
               }
           }
           catch(Exception ex)
           {
               // Errors are logged and swallowed, so one bad result does not stop later results
               // from being processed.
               Logger.LogWarning(ex, "Unable to process MB Result.");
           }
        }

        private void UpdateNewResult(GotResultTR mbResult)
        {
            var now = DateTimeOffset.Now;
            var fv = new MbResult
                     {
                         Timestamp      = now,
                         ITest          = mbResult.Itavg,
                         Voltage100     = mbResult.U1.Magnitude,
                         Voltage        = mbResult.U2.Magnitude,
                         VoltageRelative= mbResult.U2_U1.Real
                     };
            // Stores the reading under its full key such as "A.C", replacing any earlier reading
            // for that pair.
            _resultProvider.ActualResult.Results[mbResult.Phase] = fv;

            // Builds the diagonal key from the first character, so "B.C" gives "B.B".
            string shortPhase = $"{mbResult.Phase[0]}.{mbResult.Phase[0]}";
            // The diagonal cell is the reference winding: voltage equals U1, ratio is 1 and there
            // is no test current, so the table's ITest comes from the measured cells.
            var shortFv = new MbResult
                          {
                              Timestamp      = now,
                              ITest          = null,
                              Voltage100     = mbResult.U1.Magnitude,
                              Voltage        = mbResult.U1.Magnitude,
                              VoltageRelative= 1
                          };
             _resultProvider.ActualResult.Results[shortPhase] = shortFv;
        }

        private Task UpdateAndSaveInspectionAsync()
        {
            MeasurementMethod.TestsCompleted = GetCompletedTestCount();
            MeasurementMethod.LastTestTime   = GetLastResultTimestamp();
            // Stores a copy so that later edits to the working settings do not alter the model
            // before the next save.
            MeasurementMethod.ViewSettings   = new MbMethodViewSettings(_actualViewSettings);
            return SaveInspectionAsync();
        }

        private void SendMeasurementResult(MbMeasurementResultDto measurementResult)
        {
            SendHubMessage("MbResult", measurementResult);
            LogResultSent(measurementResult);
        }

        protected override void OnMeasurementRunningChanged(bool isMeasurementRunning)
        {
            if(!isMeasurementRunning)
            {
                // When a run stops, the full view is re-sent so that the UI table matches the
                // stored results.
                CreateAndSendViewResults();
            }
        }

        public override async Task OnLeaveMethodAsync()
        {
            if(DoesViewSettingsChanged())
            {
                await UpdateAndSaveInspectionAsync().ConfigureAwait(false);
            }
        }

        private bool DoesViewSettingsChanged()
        {
            // With no stored view settings yet, leaving the method always saves the inspection so
            // that the current ones are persisted.
            if(MeasurementMethod.ViewSettings == null)
                return true;

            MbMethodViewSettings viewSettings  = MeasurementMethod.ViewSettings;
            MbMethodViewSettings actualSettings = _actualViewSettings;

            return viewSettings.DisplayVoltage != actualSettings.DisplayVoltage;
        }

        protected override ParametersDictionary GetActualStateParameters()
        {
            return _actualStateMethodParameters;
        }

        public override void UpdateViewParameters(ParametersDictionary parameters)
        {
            // An empty dictionary leaves the settings unchanged; a missing key keeps the current
            // value.
            if(parameters.Count > 0)
            {
                _actualViewSettings.DisplayVoltage = parameters.GetOrDefault("mbDisplayVoltage", _actualViewSettings.DisplayVoltage);
                _actualStateMethodParameters["mbDisplayVoltage"] = _actualViewSettings.DisplayVoltage;
            }
        }

        public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
        {
            // Rejects an update whose kind is not MB or whose type is not the MB DTO before
            // changing anything.
            if(settingsUpdate.Kind != MeasurementKind.MB || settingsUpdate is not MbSettingsUpdateDto mbSettings)
                throw new ParameterException("Wrong measurement settings.");

            bool saveInspection = false;
            bool saveResults    = false;
            bool clearView      = false;

            if(mbSettings.Settings is { } settings)
            {
                // A null `DeleteExistingResults` means no decision has been made. If completed
                // results would be invalidated, this returns false and changes nothing, so the
                // caller can ask whether to keep or delete them.
                if(    settingsUpdate.DeleteExistingResults == null
                    && GetCompletedTestCount() != 0
                    && MbHelpers.DoesNewSettingsInvalidateResults(Settings, settings))
                {
                    return false;
                }

                // False means the user keeps the old results; the time of that choice is recorded
                // on the results and they are saved.
                if(settingsUpdate.DeleteExistingResults == false)
                {
                    _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                    saveResults = true;
                }

                // The new settings are applied before any deletion below, so one update can change
                // settings and clear results together.
                MeasurementMethod.Settings = settings;
                saveInspection = true;
            }

            if(settingsUpdate.DeleteExistingResults is true)
            {
                _resultProvider.ClearResults();
                saveResults    = true;
                clearView      = true;
                // Deleting results also resets the completed count so that the saved inspection
                // matches the empty results.
                MeasurementMethod.TestsCompleted = 0;
                saveInspection = true;
            }

            // State is always re-sent, but the full view is sent only when results were cleared.
            SendActualState();
            if(clearView)
                CreateAndSendViewResults();

            var tasks = new List<Task>();

            if(saveResults)
            {
                tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
            }

            if(saveInspection)
            {
                tasks.Add(UpdateAndSaveInspectionAsync());
            }

            // Result and inspection saves run concurrently, and the method returns true only after
            // both finish.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            return true;
        }

        private void CreateAndSendViewResults()
        {
            SendViewResults(_resultProvider.CreateViewResults());
        }

        private void SendViewResults(MbViewResultsDto viewResults)
        {
            SendHubMessage("MbViewResults", viewResults);
        }

        public override void PrintActualView(IPrinter printer)
        {
            var printParameters = new MbPrintViewParameters
                                  {
                                      PrintVoltage =_actualViewSettings.DisplayVoltage
                                  };
            // The print shows voltages only when the current working view setting has them turned
            // on.
            _resultProvider.ThermalPrint(printer, GetDefaultPrintParameters(), printParameters);
        }
    }
}
