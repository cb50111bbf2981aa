/*
 * Frequency response of stray losses: sweeps the test frequencies over each selected phase with
 * the X side shorted (the driver's impedance sweep, MeasureImpHSweep) and stores one result per
 * phase and test frequency.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;

/// <summary>
/// Runs one FRSL measurement. Initialize binds it to a stored FRSL method model, and Start clears
/// the runs and starts the instrument sweep. ProcessResultAsync then stores each result under its
/// phase and test frequency and pushes it to the view. Settings updates may keep or delete existing
/// results, and they save the results and the inspection.
/// </summary>
internal class FrslMethod : TransformerMethodBase
{
   private const MeasurementKind OwnMeasurementKind = MeasurementKind.FRSL;
   private readonly FrslResultProvider _resultProvider;
   /// <summary>
   /// This one dictionary is returned on every call to GetActualStateParameters; only its "phase"
   /// entry is ever written.
   /// </summary>
   private readonly ParametersDictionary _actualStateMethodParameters = new();
   /// <summary>
   /// The phase the view shows. Initialize replaces it with the saved view phase, or with the first
   /// available phase when none was saved.
   /// </summary>
   private string _selectedPhase = "A";

   public FrslMethod(ILogger<FrslMethod> logger, IMeasurementControl controller) : base(logger, controller)
   {
      _resultProvider = new FrslResultProvider(logger);
      ActiveViewType = FrslConstants.FrslView;
   }

   public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

   public override IResultProvider ResultProvider => _resultProvider;

   /// <summary>
   /// The cast runs on each access; Initialize throws for any model that is not an FrslMethodModel,
   /// so the cast holds once initialization has passed.
   /// </summary>
   private FrslMethodModel MeasurementMethod => (FrslMethodModel)MeasurementInfo.MeasurementMethod;

   private FrslMethodSettings Settings
   {
      get => MeasurementMethod.Settings;
      set => MeasurementMethod.Settings = value;
   }

   public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
   {
      // Both the kind and the model type are checked before base initialization, so a wrong model
      // throws before any state is set.
      if (measurementInfo.MeasurementMethod.Kind != ActualMeasurementKind || measurementInfo.MeasurementMethod is not FrslMethodModel)
      {
         throw new ParameterException("Wrong measurement method.");
      }

      base.Initialize(measurementInfo, testObjectState, device);

      _resultProvider.Initialize(measurementInfo);
      // When no view settings were saved, this falls back to AvailablePhases[0], so the test
      // object needs at least one phase.
      _selectedPhase = MeasurementMethod.ViewSettings?.Phase ?? TransformerMethodInfo.AvailablePhases[0];

      SendActualState();
   }

   public override async Task LoadResultsAsync()
   {
      // Results are loaded first, so the view results and the settings check below both work on
      // the loaded state.
      await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);

      CreateAndSendViewResults();

      await CheckSettingsAsync().ConfigureAwait(false);
   }

   private void CreateAndSendViewResults()
   {
      SendHubMessage(FrslMessageTypes.FrslViewResults, _resultProvider.CreateViewResults(HSideSelectedTapIndex, XSideSelectedTapIndex, _selectedPhase));
   }

   protected override int GetCompletedTestCount() => _resultProvider.GetCompletedTestCount();

   protected override int CalculateTestCount() => FrslHelpers.CalculateTestCount(TransformerMethodInfo, Settings);

   protected override DateTimeOffset? GetLastResultTimestamp() => _resultProvider.GetLastResultTimestamp();

   protected override bool CheckLicense() => FrslHelpers.CheckLicense(Controller.GetValidOptions());

   protected override ParametersDictionary GetActualStateParameters()
   {
      _actualStateMethodParameters["phase"] = _selectedPhase;
      return _actualStateMethodParameters;
   }

   public override bool UpdateView(MeasurementViewUpdate viewUpdate)
   {
      // A missing or unknown phase keeps the current one, but the state and the view results are
      // sent either way, so the view always gets the current data back.
      var phase = viewUpdate.Parameters.GetOrDefault<string?>("phase", null);
      if (phase != null && TransformerMethodInfo.AvailablePhases.Contains(phase))
      {
         _selectedPhase = phase;
      }

      SendActualState();
      CreateAndSendViewResults();
      return true;
   }

   public override void PrintActualView(Peldetix.Device.Driver.Lib.Printer.IPrinter printer)
   {
      _resultProvider.ThermalPrint(printer, GetDefaultPrintParameters(), new FrslPrintViewParameters
      {
         Phase = _selectedPhase,
         Taps = new FrslPrintViewTaps { HSideTapIndex = HSideSelectedTapIndex, XSideTapIndex = XSideSelectedTapIndex }
      });
   }

   public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
   {
      return Task.FromResult(Start(startParameters));
   }

   private bool Start(StartMeasurementParameters startParameters)
   {
      // A method that cannot start returns false quietly, whereas an unavailable mode throws after
      // the start has already been logged.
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

      UpdateRecentInfo();

      // Every phase of the mode starts with a fresh run holding one empty result per frequency.
      foreach (char phase in mode)
      {
         _resultProvider.ClearRunResults(HSideSelectedTapIndex, XSideSelectedTapIndex, phase.ToString());
      }

      // The instrument is set up for an impedance measurement on the H side with automatic gains,
      // the configured test voltage and temperature calculation, and all test frequencies given as
      // one sweep; the mode is passed on in GoParameter.
      TRMeasureParameter parameter = new()
      {
         Caption = new mAtosCaption(FrslHelpers.Shortname),
         TRMeasureSetup = TRMeasureSetup.Imp_H,
         TRMeasMode = TRMeasureMode.Imp,
         GainN = TRGainMode.Gain_Nauto,
         GainX = TRGainMode.Gain_Xauto,
         GainI = TRGainMode.Gain_Itauto,
         TRNorInv = TRNorInvMode.NorInv_Normal,
         TRTestVolt = new TRTestVoltage(Settings.TestVoltage),
         TempCalc = TemperatureHelpers.GetTempCalc(Settings.TemperatureSettings),
         FrequencySweep = new TRFrequencySweep(Settings.TestFrequencies),
         GoParameter = new mAtosGoParameter(FrslHelpers.Shortname, mode, true)
      };

      return Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.MeasureImpHSweep, parameter, TransformerMethodInfo.TrTrafoCombinationKz);
   }

   protected override async Task ProcessResultAsync(GotResult measurementResult)
   {
      // A cleared result only opens a phase; the runs were already reset at the start.
      if (measurementResult is not GotResultTR trResult || string.IsNullOrEmpty(trResult.Phase) || trResult.MeasFlgs?.bClear == true)
      {
         return;
      }

      try
      {
         LogResultInfo($"### New Result FRSL: RelTime_ms={trResult.RelTime_ms}, Phase='{trResult.Phase}', Flags='{trResult.MeasFlgs}', F={trResult.Freq}, Z1={trResult.Z1}");

         var tasks = new List<Task>();
         // Only results flagged to be shown or stored produce a DTO; a result flagged only as last
         // just closes the run below.
         if (trResult.MeasFlgs.bShow || trResult.MeasFlgs.bStore)
         {
            // Only the first character of the reported phase is used, which matches the one-letter
            // phases that Start resets.
            string phase = trResult.Phase[0].ToString();
            // The measured frequency is matched to the nearest configured test frequency; for
            // example, 49.8 Hz with test frequencies 50, 100 and 200 is stored under 50. When two
            // frequencies are equally near, the first one in the list wins.
            double testFrequency = FrslHelpers.GetTestFrequency(Settings.TestFrequencies, trResult.Freq);
            // IsTestRunning stays true until the instrument flags the last result.
            var resultDto = FrslHelpers.FillResult(new FrslMeasurementResultDto(testFrequency) { IsTestRunning = !trResult.MeasFlgs.bLast }, trResult, testFrequency);

            if (trResult.MeasFlgs.bStore)
            {
               var key = FrslRunResult.CreateKey(phase);
               // A phase without a run gets a fresh one first, so the indexer below always finds a
               // run.
               if (!_resultProvider.ActualResult.RunResults.ContainsKey(key))
               {
                  _resultProvider.ClearRunResults(HSideSelectedTapIndex, XSideSelectedTapIndex, phase);
               }

               // A repeated test frequency overwrites the earlier result of that phase.
               _resultProvider.ActualResult.RunResults[key].Results[testFrequency] = new FrslResult(resultDto);
               tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
            }

            _resultProvider.ExtendMeasurementResult(resultDto);
            SendHubMessage(FrslMessageTypes.FrslResult, resultDto);
            LogResultSent(resultDto);
         }

         // The last result recomputes the inspection counters and resends the full view results.
         if (trResult.MeasFlgs.bLast)
         {
            tasks.Add(UpdateAndSaveInspectionAsync());
            CreateAndSendViewResults();
         }

         // The result save and the inspection save run concurrently; an exception from either is
         // logged by the catch below and not rethrown.
         await Task.WhenAll(tasks).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
         Logger.LogError(exception, "Unable to process FRSL results.");
      }
   }

   private Task UpdateAndSaveInspectionAsync()
   {
      // The count and the last time are recomputed from all results rather than incremented. The
      // view settings are rebuilt with the current phase while the saved DisplayCorrected value is
      // kept.
      MeasurementMethod.TestsCompleted = GetCompletedTestCount();
      MeasurementMethod.LastTestTime = GetLastResultTimestamp();
      MeasurementMethod.ViewSettings = new FrslMethodViewSettings { Phase = _selectedPhase, DisplayCorrected = MeasurementMethod.ViewSettings?.DisplayCorrected };
      return SaveInspectionAsync();
   }

   public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
   {
      if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not FrslSettingsUpdateDto frslSettingsUpdate)
      {
         throw new ParameterException("Wrong measurement settings.");
      }

      var isInspectionUpdated = false;
      var areResultsUpdated = false;

      if (frslSettingsUpdate.Settings != null)
      {
         // While the caller has made no choice on DeleteExistingResults, settings that would
         // invalidate existing results are refused with false and nothing is changed.
         if (!settingsUpdate.DeleteExistingResults.HasValue
             && GetLastResultTimestamp().HasValue
             && FrslHelpers.DoesNewSettingsInvalidateResults(Settings, frslSettingsUpdate.Settings))
         {
            return false;
         }

         // Keeping the results under the new settings records when the change was ignored; the
         // results are saved for that reason.
         if (settingsUpdate.DeleteExistingResults == false)
         {
            _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
            areResultsUpdated = true;
         }

         Settings = frslSettingsUpdate.Settings;
         isInspectionUpdated = true;
      }

      // Deleting also applies when no new settings come with the update, so a request that only
      // sets DeleteExistingResults to true clears the results.
      if (settingsUpdate.DeleteExistingResults == true)
      {
         _resultProvider.ClearResults();
         areResultsUpdated = true;
         isInspectionUpdated = true;
      }

      // The view is updated before the saves are awaited.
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
