/*
 * Drives a heat run test on a transformer through a DrabeDex device. StartAsync either toggles the
 * device timer, or builds winding-resistance measure parameters from the stored settings and
 * starts an interval measurement. Device results then arrive in ProcessResultAsync, which stores
 * flagged intervals in the HrtResultProvider and pushes live values to the client as hub messages;
 * on the last interval it analyses the series and saves everything. Between intervals, status
 * results feed the current meters and the elapsed timer until a shown result reports a stable
 * current. Settings and view changes refresh the shared actual-state parameters and the view
 * results, and UpdateAndSaveInspectionAsync persists the inspection counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

using Peldetix.Device.Driver.DrabeDex;
using DrabeDex = Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.TransformerTable;
using TransformerTable = Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Task = System.Threading.Tasks.Task;

namespace Peldetix.MeasurementMethod.HeatRunTest;

/// <summary>
/// Settings and view settings are read from and written to the HrtMethodModel inside
/// MeasurementInfo, so Initialize must run before any member that touches Settings.
/// </summary>
internal class HrtMethod : TransformerMethodBase
{
	private const MeasurementKind OwnMeasurementKind = MeasurementKind.HeatRunTest;

	#region Fields

	/// <summary>
	/// Drives the two live current meters: column 0 shows the H side and column 1 the X side.
	/// </summary>
	private readonly IMeterService _meterService;

	/// <summary>
	/// Both meter parameters are activated together in OnMeasurementRunningChanged;
	/// UpdateMeterStartValues marks a side inactive when its current source character is '0'.
	/// </summary>
	private readonly MeterParameter _hSideCurrentMeterParameter;
	private readonly MeterParameter _xSideCurrentMeterParameter;

	private readonly HrtResultProvider _resultProvider;

	/// <summary>
	/// GetActualStateParameters hands out this single instance; UpdateActualState clears and
	/// refills it rather than replacing it.
	/// </summary>
	private readonly ParametersDictionary _actualStateMethodParameters = new();

	/// <summary>
	/// Working copy of the view settings, copied back into the model only in
	/// UpdateAndSaveInspectionAsync, so a display toggle is persisted on the next save or when
	/// leaving the method.
	/// </summary>
	private HrtMethodViewSettings _actualViewSettings = new();

	/// <summary>
	/// Last elapsed time sent to the client, in whole seconds, or null after the timer stops;
	/// SendTimer compares against it to suppress repeated messages.
	/// </summary>
	private int? _timerElapsedSeconds;

	/// <summary>
	/// Set by the first shown result that reports the measured currents; while true, status
	/// messages no longer overwrite the meters. Reset on the last interval and when the measurement
	/// stops.
	/// </summary>
	private bool _isActualCurrentStable;

	/// <summary>
	/// Obtained from the result provider at start and passed to every ExtendResult call during the
	/// run; dropped when the measurement stops.
	/// </summary>
	private OilTemperatureCalculator? _measuringOilTemperatureCalculator;

	#endregion

	#region Construction

	public HrtMethod(ILogger<HrtMethod> logger, IMeasurementControl controller, IMeterService meterService)
		: base(logger, controller)
	{
		_meterService = meterService;
		_hSideCurrentMeterParameter = new MeterParameter("WrCurrent", WindingResistanceHelpers.FormatTestCurrentWithUnit); /* "H-Seite" */
		_xSideCurrentMeterParameter = new MeterParameter("WrCurrent", WindingResistanceHelpers.FormatTestCurrentWithUnit); /* "X-Seite" */

		_resultProvider = new HrtResultProvider(logger);
	}

	#endregion

	public override MeasurementKind ActualMeasurementKind => MeasurementKind.HeatRunTest;
	public override IResultProvider ResultProvider => _resultProvider;
	/// <summary>
	/// Direct cast; Initialize rejects any method model that is not an HrtMethodModel, so the cast
	/// holds afterwards.
	/// </summary>
	private HrtMethodModel MeasurementMethod => (HrtMethodModel)MeasurementInfo.MeasurementMethod;

	private HrtMethodSettings Settings
	{
		get => MeasurementMethod.Settings;
		set => MeasurementMethod.Settings = value;
	}

	#region Initialize

	public override void Initialize(
		MeasurementInfo measurementInfo,
		TestObjectState testObjectState,
		DrabeDex.DeviceControl.DeviceControlDev device)
	{
		// Checked before base.Initialize so that MeasurementMethod and Settings, which cast the
		// model, can be relied on afterwards.
		if (measurementInfo.MeasurementMethod.Kind != MeasurementKind.HeatRunTest || !(measurementInfo.MeasurementMethod is HrtMethodModel))
		{
			throw new ParameterException("Wrong measurement method.");
		}

		base.Initialize(measurementInfo, testObjectState, device);

		_resultProvider.Initialize(measurementInfo);

		// Copies the stored view settings when present; otherwise the defaults from the field
		// initializer stay in place.
		CheckViewSettings();

		ActiveViewType = "HrtView";

		// Publishes the connection and display state immediately, so the client has it before any
		// result arrives.
		UpdateActualState();
	}

	private void CheckViewSettings()
	{
		if (MeasurementMethod.ViewSettings != null)
		{
			_actualViewSettings = new HrtMethodViewSettings(MeasurementMethod.ViewSettings);
		}
	}

	#endregion

	#region Overrides of MeasurementMethodBase

	public override string[] GetAvailableModes()
	{
		// Exactly one mode is offered, the configured phase, so index 0 from GetDefaultModeIndex
		// always refers to it and StartAsync rejects any other mode.
		return [Settings.Phase];
	}

	public override int GetDefaultModeIndex()
	{
		return 0;
	}

	public override async Task LoadResultsAsync()
	{
		// Results are loaded first, so the view results and the settings check below work on them.
		await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);

		CreateAndSendViewResults();

		await CheckSettingsAsync().ConfigureAwait(false);
	}

	protected override int GetCompletedTestCount()
	{
		return _resultProvider.GetCompletedTestCount();
	}

	protected override int CalculateTestCount()
	{
		// Never reports fewer tests than are already completed: with 12 stored intervals and
		// settings planning 10, the count is 12.
		return Math.Max(GetCompletedTestCount(), HrtHelpers.CalculateTestCount(Settings));
	}

	protected override DateTimeOffset? GetLastResultTimestamp()
	{
		return _resultProvider.GetLastResultTimestamp();
	}

	protected override bool CheckLicense()
	{
		return HrtHelpers.CheckLicense(Controller.GetValidOptions());
	}

	public override async Task<bool> StartAsync(StartMeasurementParameters startParameters)
	{
		if (!CanStart)
		{
			return false;
		}

		string mode = startParameters.Mode;
		// A missing key yields false, so results are kept unless the client asks to clear them.
		bool clearResults = startParameters.Parameters.GetOrDefault<bool>("clearResults");

		// The timer toggle is handled before mode validation, so TOGGLE_TIMER need not appear in
		// GetAvailableModes, and no device measurement starts on this path.
		if (mode == "TOGGLE_TIMER")
		{
			ToggleTimer();

			// Results are cleared and saved only when this toggle has just turned the timer on,
			// not when it stops it.
			if (Device.TimerRunning == true && clearResults == true)
			{
				ClearResults();

				await SaveResultsAsync(_resultProvider.ActualResult).ConfigureAwait(false);
			}

			return true;
		}

		LogMeasurementStart(startParameters);

		// A connection without a matching measurement mode ends the start with false, before the
		// mode check could throw.
		DrabeDex.Devices.mAtosMeasMode? measMode = WindingResistanceHelpers.GetMeasurementMode(Settings.Connection);
		if (measMode == null)
		{
			return false;
		}

		if (!GetAvailableModes().Contains(mode))
		{
			throw new ArgumentException("Mode not available: " + mode + ".", "mode");
		}

		// Update tap indices to remember which taps were used for the current measurement.
		_resultProvider.UpdateResultTapIndices(HSideSelectedTapIndex, XSideSelectedTapIndex);

		// Without clearing, earlier intervals are kept and only the analysis is dropped;
		// AnalyzeResults rebuilds it at the last interval.
		if (clearResults)
		{
			ClearResults();
		}
		else
		{
			_resultProvider.ClearAnalysisResult();
		}

		UpdateRecentInfo();

		// Both configured currents pass through Verify before entering the parameter block; the
		// verified H-side value also selects the voltage option below.
		DrabeDex.Devices.WRPSTestCurrent_H hTestCurrent = DrabeDex.Devices.WRPSTestCurrent_H.Verify(Settings.HSideCurrent);
		DrabeDex.Devices.WRPSTestCurrent_L xTestCurrent = DrabeDex.Devices.WRPSTestCurrent_L.Verify(Settings.XSideCurrent);

		// GoParameter carries the chosen mode, and MeasureTime is the interval schedule that
		// ProcessResultAsync later requires before it accepts a result.
		DrabeDex.Devices.WRMeasureParameter measParameter = new()
		{
			MeasMode = measMode,

			Caption = new DrabeDex.Devices.mAtosCaption("HRT"),
			MeasureTime = CreateMeasureTime(),
			ItestH = hTestCurrent,
			ItestL = xTestCurrent,

			GoParameter = new DrabeDex.Devices.mAtosGoParameter("HRT", mode, true),
			StabilityAssistant = new DrabeDex.Devices.WRStabilityAssistantNoTest(2.0),

			UtestH = new DrabeDex.Devices.WRPSUtest_H(hTestCurrent.Itest > 0.2) { Utest = 50 },

			RelaisReverser = DrabeDex.Devices.WRRelaisReverser.Optimized,

			TimeOffset = new DrabeDex.Devices.WRTimeOffset(0, 0),
			TPFilter = DrabeDex.Devices.WRTPFilter.TP1_1Hz0,

			Nameplate = WindingResistanceHelpers.GetNameplate(MeasurementInfo),
			TapChanger = WindingResistanceHelpers.GetTapChanger(TransformerMethodInfo, true),
		};

		TransformerTable.Transformer.TrafoCombinationsKZ? trafoCombinationsKz = TransformerMethodInfo.GetWrTrafoCombinationsKz(Settings.Connection.AlternativeValue);

		// Meter activation and start values are set before the device starts, so the first status
		// messages reach meters that are already configured.
		UpdateMeterStartValues(measMode, Settings.HSideCurrent, Settings.XSideCurrent);

		// A timer already running from a toggle or an earlier run is left running; only its
		// current value is logged.
		if (!Device.TimerRunning)
		{
			StartTimer();
		}
		else
		{
			Logger.LogTrace("Elapsed Timer: {Seconds} sec.", _timerElapsedSeconds);
		}

		// Captured before StartWRMeasure, so results that arrive right after the start can already
		// be extended.
		_measuringOilTemperatureCalculator = _resultProvider.GetMeasuringOilTemperatureCalculator();

		return Device.StartWRMeasure(DrabeDex.DeviceControl.DeviceControlDev.eWRMeasureMode.Trafo_VG, measParameter, trafoCombinationsKz);
	}

	protected override async Task ProcessResultAsync(DrabeDex.DeviceControl.GotResult measurementResult)
	{
		// Results of other kinds, or results without an interval-based measure time, are ignored.
		if ((measurementResult is not DrabeDex.DeviceControl.GotResultWR hrtResult)
			|| hrtResult.MeasParameter?.MeasureTime is not DrabeDex.Devices.WRMeasureIntervall)
		{
			return;
		}

		try
		{
			LogResultInfo($"### New Result {"HRT"}: RelTime_ms={hrtResult.RelTime_ms}, Phase='{hrtResult.Phase}', Flags='{hrtResult.MeasFlgs}', Elapsed={hrtResult.RelTime_s} CH1_R={hrtResult.CHR_1.R:G6}, CH2_R={hrtResult.CHR_2.R:G6}");

			// Flags are checked in this order and only one branch runs per result, so a result
			// flagged as first never also stores an interval.
			if (hrtResult.MeasFlgs.bFirst)
			{
				UpdateMeterLabels();

				// Temperatures from the first result are kept as the start reference and saved at
				// once.
				_resultProvider.ActualResult.TemperaturesAtTimerStart = hrtResult.TempsMeasured.ToArray();

				await SaveResultsAsync(_resultProvider.ActualResult).ConfigureAwait(false);
			}
			else if (hrtResult.MeasFlgs.bClear)
			{
				// Wird in itemPowerRaWin01 nicht gehandled
			}
			else if (hrtResult.MeasFlgs.bEnd)
			{
				// On bEnd an empty result DTO is sent to the client and nothing is stored.
				SendMeasurementResult(new HrtMeasurementResultDto());
			}
			else if (hrtResult.MeasFlgs.bShow || hrtResult.MeasFlgs.bStore || hrtResult.MeasFlgs.bLast)
			{
				// The first shown result pins the meters to the measured channel currents; a
				// channel whose current is not flagged valid shows 0.
				if (hrtResult.MeasFlgs.bShow && hrtResult.MeasParameter != null)
				{
					_isActualCurrentStable = true;

					var measMode = hrtResult.MeasParameter.MeasMode;
					double hCurrent = measMode.WR_I1valid ? hrtResult.CH_1.I : 0.0;
					double xCurrent = measMode.WR_I2valid ? hrtResult.CH_2.I : 0.0;

					UpdateMeterValues(measMode, hCurrent, xCurrent);
				}

				var measurementResultDto = new HrtMeasurementResultDto
				{
					Timestamp = DateTimeOffset.Now,
					IsTestRunning = true,
					ElapsedSeconds = hrtResult.RelTime_s,
					Temperatures = hrtResult.TempsMeasured.ToArray(),
				};

				// Resistance and test current are copied only for channels flagged valid; the
				// other side stays unset in the DTO.
				if ((bool?)hrtResult.MeasParameter?.MeasMode.WR_R1valid == true)
				{
					measurementResultDto.HSideResistance = hrtResult.CHR_1.R;
					measurementResultDto.HSideITest = hrtResult.CHR_1.I;
				}

				if ((bool?)hrtResult.MeasParameter?.MeasMode.WR_R2valid == true)
				{
					measurementResultDto.XSideResistance = hrtResult.CHR_2.R;
					measurementResultDto.XSideITest = hrtResult.CHR_2.I;
				}

				// The calculator passed here is the one captured at start; it is null once the
				// measurement has stopped.
				_resultProvider.ExtendResult(measurementResultDto, _measuringOilTemperatureCalculator);

				var tasks = new List<Task>();

				if (hrtResult.MeasFlgs.bStore)
				{
					measurementResultDto.StoreResult = true;
					// Interval numbers are 1-based and follow the stored count: with 4 stored
					// results, the new one gets 5.
					measurementResultDto.IntervalNumber = _resultProvider.ActualResult.Results.Count + 1;
					_resultProvider.ActualResult.Results.Add(measurementResultDto);

					// On the last interval the save is left to the bLast block below, which saves
					// after the analysis, so the series is written only once.
					if (hrtResult.MeasFlgs.bLast == false)
					{
						tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
					}
				}

				if (hrtResult.MeasFlgs.bShow)
				{
					SendMeasurementResult(measurementResultDto);
				}

				if (hrtResult.MeasFlgs.bLast == true)
				{
					_isActualCurrentStable = false;

					// The analysis runs before saving and before the view results are built, so
					// both include it.
					_resultProvider.AnalyzeResults(null);

					tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
					tasks.Add(UpdateAndSaveInspectionAsync());

					CreateAndSendViewResults();
				}

				// Saves run concurrently; any failure is caught below and only logged, so
				// processing of later results continues.
				await Task.WhenAll(tasks).ConfigureAwait(false);
			}
		}
		catch (Exception x)
		{
			Logger.LogWarning(x, "Unable to process HRT Result.");
		}
	}

	public override async Task OnLeaveMethodAsync()
	{
		// Persists only when the display option differs from the stored view settings, or when no
		// view settings were stored yet.
		if (DoesViewSettingsChanged())
		{
			await UpdateAndSaveInspectionAsync().ConfigureAwait(false);
		}
	}

	private Task UpdateAndSaveInspectionAsync()
	{
		// Counts and the last test time are refreshed from the result provider first; the view
		// settings are stored as a new object built from the working copy.
		MeasurementMethod.TestsCompleted = GetCompletedTestCount();
		MeasurementMethod.TestCount = CalculateTestCount();
		MeasurementMethod.LastTestTime = GetLastResultTimestamp();

		MeasurementMethod.ViewSettings = new HrtMethodViewSettings(_actualViewSettings);

		return SaveInspectionAsync();
	}

	private bool DoesViewSettingsChanged()
	{
		if (MeasurementMethod.ViewSettings == null)
		{
			return true;
		}

		return MeasurementMethod.ViewSettings.DisplayAsTemperature != _actualViewSettings.DisplayAsTemperature;
	}

	protected override void ProcessResultStatus(DrabeDex.DeviceControl.GotResultStatus statusResult)
	{
		// Status results are ignored while the device timer is stopped, so the timer display keeps
		// its last sent value.
		if (!Device.TimerRunning)
		{
			return;
		}

		try
		{
			// Until a shown result marks the current as stable, the meters follow the output
			// currents of the 'H' and 'L' status entries.
			if (IsMeasurementRunning && !_isActualCurrentStable)
			{
				var measMode = statusResult.AtosMode;
				double hCurrent = measMode.WR_I1valid ? statusResult.Status['H'].Iout : 0.0;
				double xCurrent = measMode.WR_I2valid ? statusResult.Status['L'].Iout : 0.0;

				UpdateMeterValues(measMode, hCurrent, xCurrent);
			}

			SendTimer(statusResult.RelTime_s);
		}
		catch (Exception x)
		{
			Logger.LogWarning(x, "Unable to process Status Result.");
		}
	}

	private void ToggleTimer()
	{
		if (!Device.TimerRunning)
		{
			StartTimer();
		}
		else
		{
			StopTimer();
		}
	}

	private void StartTimer()
	{
		if (!Device.TimerRunning)
		{
			Device.TimerRunning = true;
			Logger.LogTrace("# Timer: started.");
		}
	}

	private void StopTimer()
	{
		Device.TimerRunning = false;
		// Called without a value, this sends a null timer to the client and resets the cached
		// seconds to null.
		SendTimer();

		Logger.LogTrace("# Timer: stopped.");
	}

	private void SendTimer(double? elapsedSeconds = null)
	{
		// The cast truncates, so 59.7 s becomes 59 and several status messages within the same
		// second produce a single hub message.
		var newTimerElapsedSeconds = (int?)elapsedSeconds;

		if (_timerElapsedSeconds == newTimerElapsedSeconds)
		{
			return;
		}

		_timerElapsedSeconds = newTimerElapsedSeconds;

		SendHubMessage("Timer", new TimerDto(_timerElapsedSeconds));

		// Logs every 30 s, e.g. at 30, 60 and 90; the null sent after stopping is not logged,
		// because null % 30 is null.
		if ((_timerElapsedSeconds % 30) == 0)
		{
			Logger.LogTrace("Elapsed Timer: {Seconds} sec.", _timerElapsedSeconds);
		}
	}

	#endregion

	#region Meter Handling

	private void UpdateMeterStartValues(DrabeDex.Devices.mAtosMeasMode measMode, double hSideCurrent, double xSideCurrent)
	{
		// A current source character of '0' marks the side inactive, and GetMeterLabels then shows
		// '-' for it.
		_hSideCurrentMeterParameter.IsActive = (measMode.Isrc_R1 != '0');
		_xSideCurrentMeterParameter.IsActive = (measMode.Isrc_R2 != '0');

		_hSideCurrentMeterParameter.SetStartValues(hSideCurrent, "-", double.NaN);
		_xSideCurrentMeterParameter.SetStartValues(xSideCurrent, "-", double.NaN);
	}

	private (string HSideLabel, string XSideLabel) GetMeterLabels()
	{
		WindingResistancePhaseConfiguration phaseConfiguration = _resultProvider.GetPhaseConfiguration();

		// The optimizer's relay inversion value is included when the phase configuration is mapped
		// to connection names.
		var relaisReverser = DrabeDex.Devices.WRTrafoMagOptimizer.RelaisInvers.Value;
		var phaseInfo = PhaseConfigurationExtension.ToPhaseInfo(phaseConfiguration, Transformer, relaisReverser);

		string hSideLabel = _hSideCurrentMeterParameter.IsActive ? phaseInfo.HSideConnection : "-";
		string xSideLabel = _xSideCurrentMeterParameter.IsActive ? phaseInfo.XSideConnection : "-";

		return (hSideLabel, xSideLabel);
	}

	private void UpdateMeterLabels()
	{
		(string hSideLabel, string xSideLabel) = GetMeterLabels();

		// H-Seite: 1.Spalte, X-Seite: 2.Spalte
		_meterService.UpdateLabel(0, hSideLabel);
		_meterService.UpdateLabel(1, xSideLabel);
	}

	private void UpdateMeterValues(DrabeDex.Devices.mAtosMeasMode measMode, double hPowerSupplyCurrent, double lPowerSupplyCurrent)
	{
		// Each meter column takes the current of whichever supply feeds it: '1' selects the H
		// supply, '2' the L supply, and anything else gives 0. With Isrc_R1 '2' and Isrc_R2 '0',
		// the H column shows the L supply current and the X column shows 0.
		double hCurrent = measMode.Isrc_R1 switch
		{
			'1' => hPowerSupplyCurrent,
			'2' => lPowerSupplyCurrent,
			_ => 0.0,
		};

		double xCurrent = measMode.Isrc_R2 switch
		{
			'1' => hPowerSupplyCurrent,
			'2' => lPowerSupplyCurrent,
			_ => 0.0,
		};

		// Order matches the labels: H side first, X side second.
		_meterService.UpdateValues(new[] { hCurrent, xCurrent });
	}

	#endregion

	#region Overrides of TransformerMethodBase

	protected override void OnMeasurementRunningChanged(bool isMeasurementRunning)
	{
		if (isMeasurementRunning)
		{
			_meterService.Activate(_hSideCurrentMeterParameter, _xSideCurrentMeterParameter);
		}
		else
		{
			_meterService.Deactivate();
			// Clearing these on stop means the next start begins with status-driven meters and a
			// freshly obtained calculator.
			_isActualCurrentStable = false;
			_measuringOilTemperatureCalculator = null;
		}
	}

	#endregion

	public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
	{
		if (settingsUpdate.Kind != MeasurementKind.HeatRunTest || settingsUpdate is not HrtSettingsUpdateDto hrtSettingsUpdate)
		{
			throw new ParameterException("Wrong measurement settings.");
		}

		// to prevent a order dependency (emit view settings => set actual viewSettings => send actual viewSettings)
		bool sendViewResults = false;
		bool saveResults = false;
		bool saveInspection = false;

		if (hrtSettingsUpdate.Settings != null)
		{
			// The check runs only while the client has not decided (null) and results exist;
			// returning false leaves the settings unchanged.
			if (settingsUpdate.DeleteExistingResults == null && GetCompletedTestCount() != 0)
			{
				if (HrtHelpers.DoesNewSettingsInvalidateResults(Settings, hrtSettingsUpdate.Settings))
				{
					// The new settings might change the Measurement Count or Current, so the already measured results would no longer be valid.
					// Let the client ask the user what to do.
					return false;
				}
			}

			// False means the results are kept anyway; the time of that decision is recorded on
			// the result, which is then saved.
			if (settingsUpdate.DeleteExistingResults == false)
			{
				_resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
				saveResults = true;
			}

			// Compared before Settings is replaced below; afterwards both sides of each comparison
			// would be the same object.
			bool areReferenceTempOrResistanceValueOnBothSidesModified =
				!NumberHelpers.AreValuesEquals(Settings.AnalysisSettings.ReferenceTemperature, hrtSettingsUpdate.Settings.AnalysisSettings.ReferenceTemperature)
				|| !NumberHelpers.AreValuesEquals(Settings.AnalysisSettings.HSideReferenceResistance, hrtSettingsUpdate.Settings.AnalysisSettings.HSideReferenceResistance)
				|| !NumberHelpers.AreValuesEquals(Settings.AnalysisSettings.XSideReferenceResistance, hrtSettingsUpdate.Settings.AnalysisSettings.XSideReferenceResistance);

			Settings = hrtSettingsUpdate.Settings;
			MeasurementMethod.TestCount = hrtSettingsUpdate.Settings.MeasurementCount;

			// The provider reports whether its result changed and needs saving; the flag is OR-ed
			// so an earlier reason to save is kept.
			saveResults |= _resultProvider.OnSettingsChanged(areReferenceTempOrResistanceValueOnBothSidesModified);

			sendViewResults = true;
			saveInspection = true;
		}

		// True clears all results, whether or not new settings came with the update.
		if (settingsUpdate.DeleteExistingResults == true)
		{
			_resultProvider.ClearResults();

			saveResults = true;
			sendViewResults = true;
			saveInspection = true;
		}

		// Republished on every accepted update, since the connection may have changed.
		UpdateActualState();

		if (sendViewResults)
		{
			CreateAndSendViewResults();
		}

		var tasks = new List<Task>();

		if (saveResults)
		{
			tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
		}

		if (saveInspection)
		{
			tasks.Add(UpdateAndSaveInspectionAsync());
		}

		await Task.WhenAll(tasks).ConfigureAwait(false);

		return true;
	}

	public override void UpdateViewParameters(ParametersDictionary parameters)
	{
		// An empty update changes nothing and sends nothing.
		if (parameters.Count <= 0)
		{
			return;
		}

		var oldValue = _actualViewSettings.DisplayAsTemperature;

		// Only displayAsTemperature is read; a missing key keeps the current value.
		_actualViewSettings.DisplayAsTemperature = parameters.GetOrDefault("displayAsTemperature", _actualViewSettings.DisplayAsTemperature);

		// Changes are only pushed to the client here; they reach the model on the next save or
		// when leaving the method.
		if (oldValue != _actualViewSettings.DisplayAsTemperature)
		{
			UpdateActualState();
			CreateAndSendViewResults();
		}

	}

	protected override ParametersDictionary GetActualStateParameters()
	{
		return _actualStateMethodParameters;
	}

	private void SendMeasurementResult(HrtMeasurementResultDto measurementResult)
	{
		SendHubMessage("HrtResult", measurementResult);

		LogResultSent(measurementResult);
	}

	private void CreateAndSendViewResults()
	{
		var viewResults = _resultProvider.CreateViewResults();

		SendViewResults(viewResults);
	}

	private void SendViewResults(HrtViewResultsDto viewResults)
	{
		SendHubMessage("HrtViewResults", viewResults);
	}

	#region Private methods

	private void UpdateActualState()
	{
		_actualStateMethodParameters.Clear();

		_actualStateMethodParameters["hSidePowerSupply"] = Settings.Connection.HSidePowerSupply;
		// The X-side entry comes from IsXSideOn: on maps to VoltageSource, off to CurrentSource.
		_actualStateMethodParameters["xSidePowerSupply"] = Settings.Connection.IsXSideOn ? PowerSupply.VoltageSource : PowerSupply.CurrentSource;
		_actualStateMethodParameters["displayAsTemperature"] = _actualViewSettings.DisplayAsTemperature;

		SendActualState();
	}

	private void ClearResults()
	{
		// Clears the provider, then sends an empty live result and fresh view results so the
		// client drops the old series.
		_resultProvider.ClearResults();
		SendMeasurementResult(new HrtMeasurementResultDto());
		CreateAndSendViewResults();
	}

	private DrabeDex.Devices.WRMeasureIntervall CreateMeasureTime()
	{
		// The sample time is capped at 60 s: an interval of 90 s gives 60000 ms, and one of 30 s
		// gives 30000 ms.
		int sampleTime = Math.Min(60, Settings.MeasurementInterval) * 1000;

		// The caption uses width-3 fields plus an extra F for fixed interval time, so 20 intervals
		// of 90 s with fixed time give "IF  20 x  90 s".
		var measureTime = new DrabeDex.Devices.WRMeasureIntervall(
			$"I{(Settings.UseFixIntervalTime ? "F" : string.Empty)} {Settings.MeasurementCount,3} x {Settings.MeasurementInterval,3} s",
			Settings.MeasurementInterval * 1000,
			Settings.MeasurementCount,
			sampleTime)
		{
			FixIntervallTime = Settings.UseFixIntervalTime,
		};

		return measureTime;
	}

	#endregion
}
