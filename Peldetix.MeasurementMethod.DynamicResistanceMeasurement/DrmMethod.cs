/*
 * Runs one dynamic resistance test session on a tap changer and reports its results. Initialize
 * checks the method model, restores the saved view state and creates the fast recording handler.
 * It then subscribes to the handler's block, periodic and record-finished events on background
 * threads and blocks until the recording thread runs. Start builds the instrument parameters and a
 * DRM_Config from the settings and the tap start parameters, and keeps that config in _drmConfig
 * so a device start message can restart recording with it. Each finished record is range-checked,
 * turned into a DrmResult and a waveform attachment, stored in the result provider and saved,
 * while view and graph DTOs go to the user interface as hub messages. Settings updates, view
 * updates and printing all share _actualViewSettings, and attachment writes run one at a time,
 * each passing on the revision returned by the one before.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Microsoft.VisualStudio.Threading;
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using static Peldetix.Device.Driver.DrabeDex.Devices.WRDRM;
using Peldetix.Device.Driver.DrabeDex.DRM;
using Peldetix.Device.TransformerTable;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement;

internal class DrmMethod : TransformerMethodBase
{
    private const MeasurementKind OwnMeasurementKind = MeasurementKind.DynamicResistanceMeasurement;

    /// <summary>
    /// Full list before Initialize narrows it to what the settings allow; the entries are resource
    /// key names used directly as view type strings.
    /// </summary>
    private static readonly List<string> AllViewTypes = new()
        { nameof(DrmConstants.DrmDrmView), nameof(DrmConstants.DrmMotorView) };

    private readonly IMeterService _meterService;
    private readonly IAttachmentProvider _attachmentProvider;
    private readonly DrmResultProvider _resultProvider;
    /// <summary>
    /// Meter slot 0 shows the test current and slot 1 the motor current; this order must match the
    /// array passed to Activate and the indices used in UpdateMeterCurrentValue and
    /// UpdateMeterMotorValue.
    /// </summary>
    private readonly MeterParameter _currentMeterParameter;
    private readonly MeterParameter _motorMeterParameter;
    private IDisposable? _drmResultsSubscriber;
    private IDisposable? _drmNewBlockSubscriber;
    private IDisposable? _drmNewPeriodicSubscriber;
    /// <summary>
    /// Revision token passed to every attachment save or clear and replaced by the revision each
    /// call returns; the writers change it only while holding _semaphoreAttachment.
    /// </summary>
    private string? _lastAttachmentsRevision;
    /// <summary>
    /// Copied from the measure mode at start; GetMeterLabel uses it to pick the X-side or H-side
    /// connection text.
    /// </summary>
    private bool _energizeXSide;
    /// <summary>
    /// Config of the measurement being run; it is null before Start and after the measurement
    /// stops, which turns OnDcMessage and the slow periodic handling into no-ops.
    /// </summary>
    private DRM_Config? _drmConfig;
    /// <summary>
    /// Updated by SendGraphResults, so printing always uses the phase and transition of the last
    /// graph sent.
    /// </summary>
    private readonly DrmPrintViewParameters _printViewParameters = new() { Phase = "A", FromTapIndex = 0, ToTapIndex = 1 };
    /// <summary>
    /// Single slot, so attachment saves and clears never overlap and each one starts from the
    /// revision the previous one returned.
    /// </summary>
    private readonly AsyncSemaphore _semaphoreAttachment = new AsyncSemaphore(1);

    /// <summary>
    /// The first entry is the fallback view whenever the selected view is not allowed.
    /// </summary>
    private List<string> _allowedViewTypes = AllViewTypes;
    /// <summary>
    /// From-tap index of the transition last announced as running; -1 means none, so the next
    /// record or stop announces its transition again.
    /// </summary>
    private int _actualTapIndexFrom = -1;
    /// <summary>
    /// Live view state: copied from the saved model in CheckViewSettings and written back in
    /// UpdateAndSaveInspectionAsync.
    /// </summary>
    private DrmMethodViewSettings _actualViewSettings = new DrmMethodViewSettings();

#pragma warning disable CA1862

    public DrmMethod(ILogger<DrmMethod> logger, IMeasurementControl controller, IMeterService meterService,
        IAttachmentProvider attachmentProvider)
        : base(logger, controller)
    {
        _meterService = meterService;
        _currentMeterParameter = new MeterParameter("WrCurrent", WindingResistanceHelpers.FormatTestCurrentWithUnit);
        _motorMeterParameter = new MeterParameter("MotorCurrent", WindingResistanceHelpers.FormatTestCurrentWithUnit);
        _attachmentProvider = attachmentProvider;
        // Created here but initialized only in Initialize; MeasurementMethod and Settings read
        // through it, so they can't be used before Initialize.
        _resultProvider = new DrmResultProvider(logger);
    }

    public string AttachmentsId => MeasurementInfo.AttachmentsId;

    public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

    public override IResultProvider ResultProvider => _resultProvider;

    private DrmMethodModel MeasurementMethod => _resultProvider.MeasurementMethod;

    private DrmMethodSettings Settings
    {
        get => MeasurementMethod.Settings;
        // Replaces the settings object on the model held by the result provider, so the next
        // inspection save stores the new settings.
        set => MeasurementMethod.Settings = value;
    }

    /// <summary>
    /// Throws until DRM_Handler.CreateFastHandler has succeeded in Initialize.
    /// </summary>
    public DRM_RecordingThread DrmHandler =>
        DRM_Handler.FastHandler ?? throw new InvalidOperationException("DRM Fast handler must be initialized.");

    protected override void Dispose(bool isDisposing)
    {
        // Subscriptions are disposed only on explicit disposal; unhooking the message handler and
        // stopping the fast handler run on both paths.
        if (isDisposing)
        {
            _drmResultsSubscriber?.Dispose();
            _drmNewBlockSubscriber?.Dispose();
            _drmNewPeriodicSubscriber?.Dispose();
        }

        Device.MsgHandler.MessageHandler -= OnDcMessage;
        DRM_Handler.StopFastHandler();

        base.Dispose(isDisposing);
    }

    public override string[] GetAvailableModes()
    {
        // "Taps" is the only mode, Start rejects any other, and default index 0 selects it.
        return ["Taps"];
    }

    public override int GetDefaultModeIndex()
    {
        return 0;
    }

    public override string[] GetAvailableTapModes()
    {
        // Without a tap changer no tap modes are offered; otherwise the one entry is the selected
        // phase, which Start also uses as the go mode.
        if (TapController.TapChanger == null) return [];

        return [_actualViewSettings.Phase];
    }

    public override void Initialize(MeasurementInfo measurementInfo, TestObject.TestObjectState testObjectState,
        DeviceControlDev device)
    {
        // Both the kind and the concrete model type must match, because MeasurementMethod casts to
        // DrmMethodModel through the result provider.
        if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind ||
            measurementInfo.MeasurementMethod is not DrmMethodModel)
            throw new ParameterException("Wrong measurement method.");

        // Base setup runs first, and the result provider must be initialized before Settings is
        // read below, since Settings goes through the provider's model.
        base.Initialize(measurementInfo, testObjectState, device);
        ((ResultProviderBase)_resultProvider).Initialize(measurementInfo, _attachmentProvider);
        // Example: saved view Motor while TcMeasureMotorCurrent is false gives allowed
        // [DrmDrmView], so ActiveViewType falls back to DrmDrmView and SelectedView is rewritten
        // to Drm.
        _allowedViewTypes = GetAllowedViewTypes(Settings);
        CheckViewSettings();
        ActiveViewType = ConvertViewType(_actualViewSettings.SelectedView);
        if (!_allowedViewTypes.Contains(ActiveViewType))
        {
            ActiveViewType = _allowedViewTypes[0];
            _actualViewSettings.SelectedView = ConvertViewType(ActiveViewType);
        }

        SendActualState(); // Sync with the modified ActiveViewType

        // Every DrmHandler access below depends on this handler existing, so failure stops
        // Initialize.
        var result = DRM_Handler.CreateFastHandler(device);
        if (!result)
            throw new Exception("Unable to initialize DRM.");

        // Lets an InfoStartDRM device message restart recording with the config of the running
        // measurement.
        Device.MsgHandler.MessageHandler += OnDcMessage;
        var newBlockEv = Observable
            .FromEventPattern<DRM_LiveValues>(h => DrmHandler.NewBlockEvent += h, h => DrmHandler.NewBlockEvent -= h)
            .Select(x => x.EventArgs);
        // Disposing any earlier subscription keeps a repeated Initialize from leaving two handlers
        // on the same event.
        _drmNewBlockSubscriber?.Dispose();
        // Sample keeps only the newest block per 100 ms window, so the motor meter updates at most
        // about ten times a second; ObserveOn keeps the work off the thread that raises the event.
        _drmNewBlockSubscriber = newBlockEv
            .Sample(TimeSpan.FromMilliseconds(100))
            .ObserveOn(Scheduler.Default) // ensure async execution
            .SelectMany(async x => await ProcessNewBlockEventAsync(x).ConfigureAwait(false)) // Process handler asynchronously
            .Subscribe();
        var newPeriodicEv = Observable
            .FromEventPattern<DRM_PeriodicDataEvent>(h => DrmHandler.NewPeriodicEvent += h,
                h => DrmHandler.NewPeriodicEvent -= h)
            .Select(x => x.EventArgs);
        _drmNewPeriodicSubscriber?.Dispose();
        // Periodic data events are dropped; the others (first and last of a recording) are not
        // sampled, so each of them is handled.
        _drmNewPeriodicSubscriber = newPeriodicEv
            .Where(x => x.PeriodicType != DRM_PeriodicType.Data)
            .ObserveOn(Scheduler.Default) // ensure async execution
            .Subscribe(ProcessNewPeriodicEvent); // Process handler asynchronously

        var resultEv = Observable
            .FromEventPattern<DRM_RecordFinished>(h => DrmHandler.RecordFinished += h,
                h => DrmHandler.RecordFinished -= h)
            .Select(x => x.EventArgs);
        _drmResultsSubscriber?.Dispose();
        // Records are not sampled, so each one is handled; ObserveOn delivers them in order, but
        // the awaited saves of one record may still run when the next one starts. The WaitOne
        // below blocks without a timeout until the recording thread signals that it runs.
        _drmResultsSubscriber = resultEv
            .ObserveOn(Scheduler.Default) // ensure async execution
            .SelectMany(async x => await ProcessDrmFinishedResultAsync(x).ConfigureAwait(false)) // Process handler asynchronously
            .Subscribe();
        // At start wait for thread
        DrmHandler.ThreadRunning.WaitOne();
    }

    private List<string> GetAllowedViewTypes(DrmMethodSettings settings)
    {
        // The DRM view is always allowed and first; the motor view is added only when motor
        // current is measured.
        var allowedViewTypes = new List<string> { nameof(DrmConstants.DrmDrmView) };
        if (settings.TcMeasureMotorCurrent)
            allowedViewTypes.Add(nameof(DrmConstants.DrmMotorView));

        return allowedViewTypes;
    }

    private void OnDcMessage(DCMessage.Data message)
    {
        // Only the start message triggers a restart, and only while a config from Start is held.
        if (message.DeviceMessage == MAtosMessage.InfoStartDRM && _drmConfig != null)
            DrmHandler.Restart(_drmConfig);
    }

    private void CheckViewSettings()
    {
        // With no saved view settings, the field's default view state stays in place.
        if (MeasurementMethod.ViewSettings != null)
        {
            _actualViewSettings = new DrmMethodViewSettings(MeasurementMethod.ViewSettings);

            switch (_actualViewSettings.SelectedView)
            {
                case DrmView.Drm:
                case DrmView.Motor:
                    // Allowed values
                    break;
                // An unknown stored enum value is reset to the DRM view so later view conversion
                // stays within the allowed names.
                default:
                    // Default if unknown value
                    _actualViewSettings.SelectedView = DrmView.Drm;
                    break;
            }
        }
    }

    /// <summary>
    /// Maps any unknown value to the DRM view name, so the result is never null despite the
    /// nullable type.
    /// </summary>
    private static string? ConvertViewType(DrmView viewType)
    {
        return viewType switch
        {
            DrmView.Drm => nameof(DrmConstants.DrmDrmView),
            DrmView.Motor => nameof(DrmConstants.DrmMotorView),
            _ => nameof(DrmConstants.DrmDrmView)
        };
    }

    private static DrmView ConvertViewType(string? viewType)
    {
        // Unknown or null names map to DrmView.Drm.
        return viewType switch
        {
            nameof(DrmConstants.DrmDrmView) => DrmView.Drm,
            nameof(DrmConstants.DrmMotorView) => DrmView.Motor,
            _ => DrmView.Drm
        };
    }

    public override async Task LoadResultsAsync()
    {
        // Results load first, then the attachment revision, so later attachment writes start from
        // the stored revision before any views are sent.
        await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);

        var lastAttachmentsRevision = await _attachmentProvider.GetAttachmentsRevisionAsync(AttachmentsId)
            .ConfigureAwait(false);
        _lastAttachmentsRevision = lastAttachmentsRevision;

        CreateAndSendViewResults();

        await CheckSettingsAsync().ConfigureAwait(false);
    }

    protected override int GetCompletedTestCount()
    {
        return _resultProvider.GetCompletedTestCount();
    }

    protected override int CalculateTestCount()
    {
        // The negated flag means true selects the H-side tap changer.
        return DrmHelpers.CalculateTestCount(TransformerMethodInfo, !Settings.UseXSideTapChanger);
    }

    protected override DateTimeOffset? GetLastResultTimestamp()
    {
        return _resultProvider.GetLastResultTimestamp();
    }

    /// <summary>
    /// The tap controller of the winding which is selected for measurements.
    /// </summary>
    public override TapController TapController =>
        Settings.UseXSideTapChanger ? TransformerMethodInfo.XSideTapController : TransformerMethodInfo.HSideTapController;

    protected override bool CheckLicense()
    {
        return DrmHelpers.CheckLicense(Controller.GetValidOptions());
    }

    public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
    {
        // Start runs synchronously and its result is wrapped in a finished task.
        var result = Start(startParameters);

        return Task.FromResult(result);
    }

    private bool Start(StartMeasurementParameters startParameters)
    {
        // Returns false without throwing when starting is not permitted or the recording thread
        // has stopped; a tap changer that is not OLTC throws instead.
        if (!CanStart || !DrmHandler.IsRunning) return false;
        if (TapController.TapChanger is not { Type: TapChangerType.OnLoad })
            throw new InvalidOperationException("Unable to start. Tap changer must be of type OLTC.");

        LogMeasurementStart(startParameters);
        UpdateRecentInfo();

        // Mode
        var mode = startParameters.Mode;
        if (!GetAvailableModes().Contains(mode))
            throw new ArgumentException($"Mode not available: {mode}.", nameof(mode));

        //Create_TestCurrent
        var useLowCurrentPs = Settings.TestCurrent < 6.3;
        // Test currents below 6.3 take the low-current path, e.g. 5.0 gives useLowCurrentPs true
        // and the text "5.000 U", while 10.0 gives false; together with the side flag this selects
        // one of four measure modes, e.g. H side with low current gives H_hl. Each `as` below
        // yields null unless itest is of that type.
        var itest = WRPSTestCurrent.Create_HL(useLowCurrentPs, $"{Settings.TestCurrent:F3} U");

        // MeasureMode
        var measMode = Settings.UseXSideTapChanger
            ? (useLowCurrentPs
                ? mAtosMeasMode.H__l
                : mAtosMeasMode._L_l)
            : (useLowCurrentPs
                ? mAtosMeasMode.H_hl
                : mAtosMeasMode._Lhl);

        //Create MeasureParameter
        var measurementParameter = new WRMeasureParameter
        {
            Caption = new mAtosCaption("DRM"),
            MeasMode = measMode,
            MeasureTime = WRMeasureTime.CreateMeasureTime("CONT A2"),
            ItestH = itest as WRPSTestCurrent_H,
            ItestL = itest as WRPSTestCurrent_L,
            PSH = new WRPS_H
            {
                Diode = null,
                DU = null,
                Comp = WRPSComp.PSH_Comp_Low
            },
            PSL = new WRPS_L
            {
                Diode = null,
                DU = null,
                Comp = WRPSComp.PSL_Comp_Low
            },
            StabilityAssistant = WRStabilityAssistant.WRQual_NoTest,
            UtestH = new WRPSUtest_H(itest.Itest > 0.2),
            UtestL = new WRPSUtest_L(),
            RelaisReverser = WRRelaisReverser.Optimized,
            UuAutoInvert = WRUUAutoInvert.PM_AutoInv_Off,
            TimeOffset =
                new WRTimeOffset(WRTimeOffset.TimeOffsetSync.RX, 0.0)
        };

        // The negated flag again means true takes the H-side tap changer data.
        measurementParameter.TapChanger = WindingResistanceHelpers.GetTapChanger(TransformerMethodInfo, !Settings.UseXSideTapChanger);

        // Config mit MeasureMode erstellen
        _drmConfig = CreateConfig(useLowCurrentPs);

        // GoParameter
        var goMode = mode;
        // In tap mode the go mode is the selected phase, e.g. "A", matching GetAvailableTapModes.
        if (mode == "Taps")
        {
            goMode = _actualViewSettings.Phase;
            // Tap control comes from the start parameters, with automatic step order off,
            // reversing as requested and the recovery time from the settings.
            var tapParameters = ExtractTapsControlParameters(startParameters.Parameters);
            var tapControllerParameter = CreateTapControllerParameter(tapParameters);
            tapControllerParameter.AutoStepOrder = false;
            tapControllerParameter.AutoReverse = tapParameters.ReverseAutomatically;
            tapControllerParameter.RecoveryTime = Settings.RecoveryTime;
            tapControllerParameter.ChangerType = DeviceControlDev.TapChangerType.DeTC;
            tapControllerParameter.MeasureType = DeviceControlDev.MeasureType.DRM;
            measurementParameter.TapControllerParameter = tapControllerParameter;

            // The config's transition and its Transitons2Measure count both come from this
            // controller parameter, so recording follows the same tap sequence as the device.
            _drmConfig.TapChangerTransition = new DRM_TCTransition(tapControllerParameter, goMode);
            _drmConfig.DRM_Mode.Transitons2Measure = tapControllerParameter.NumberOfTransistionsToMeasure;
        }

        // Rejected before the device is started, e.g. when the start parameters yield zero
        // transitions.
        if (_drmConfig.DRM_Mode.Transitons2Measure <= 0)
            throw new InvalidOperationException("No tap transitions to measure. Please change the start parameters.");

        measurementParameter.GoParameter = new mAtosGoParameter("Go", goMode, true);

        // Config und MeasurmeentParameter warten
        measurementParameter.DrmConfig = _drmConfig;
        // Sets the meter start values and _energizeXSide, which the meter label reads on the first
        // result.
        UpdateMeterStartValues(measurementParameter.MeasMode);

        var conn = DrmHelpers.GetConnection(!Settings.UseXSideTapChanger, Settings.UsePhaseNeutralConnection,
            TransformerMethodInfo.ConnectionAlternatives);
        var combis = TransformerMethodInfo.GetWrTrafoCombinationsKz(conn);
        // Cached series are cleared so results of this run are not mixed with an earlier one.
        _resultProvider.ClearCachedSerie();

        // The device's start result becomes Start's result.
        return Device.StartWRMeasure(DeviceControlDev.eWRMeasureMode.Trafo_VG, measurementParameter, combis);
    }

    private DRM_Config CreateConfig(bool useHSidePowerSupply)
    {
        // Builds the channel list, e.g. motor current on, H side, no resistance and low current
        // gives "Imot U1 I1"; motor off with X side and high current gives "U2 I2". The
        // useHSidePowerSupply parameter receives useLowCurrentPs.
        var drmMode = new DRM_Mode((Settings.TcMeasureMotorCurrent ? "Imot " : string.Empty) +
                                   (Settings.UseXSideTapChanger || Settings.MeasureResistance ? "U2" : "U1") + " " +
                                   (useHSidePowerSupply ? "I1" : "I2"));
        DRM_Config drmConfig;
        var slowTimes = DrmHelpers.GetSlowPrePostTime(Settings);
        var fastTimes = DrmHelpers.GetFastPrePostTime(Settings);
        if (Settings.TcMeasureMotorCurrent)
        {
            // Motor variant: the motor current range is five times TcCurrentRange, e.g. 2 gives
            // 10, and the slow trigger level is fixed at 0.01.
            drmConfig = DRM_Config.DRMConfig_ImotorI1U1(drmMode,
                Settings.TcCurrentRange * 5.0, // Meas Imot range is a bit bigger
                0.01, // Slow: default trigger level 1%
                slowTimes.Pretime, slowTimes.Posttime,
                Settings.DynamicTriggerLevel,
                fastTimes.Pretime, fastTimes.Posttime);
            // Motor line frequency and automatic offset are set only for the motor variant.
            drmConfig.LineFrequencyMotor = new DRM_MotorFrequency(Settings.TcFrequency);
            drmConfig.AutoOffset = true;
        }
        else
        {
            drmConfig = DRM_Config.DRMConfig_I1U1(drmMode,
                slowTimes.Pretime, slowTimes.Posttime,
                Settings.DynamicTriggerLevel,
                fastTimes.Pretime, fastTimes.Posttime);
        }

        drmConfig.Probe = DRM_ItRange.ProbeType.Peldetix_Probe_RCP01;
        drmConfig.DynamicShortCircuit = Settings.DynamicAutoShortcircuit;
        drmConfig.LogFileStream_bin = null;
        // Absolute trigger level is a quarter of the test current, e.g. 8 gives 2.
        drmConfig.I12_Triglevel_abs = 0.25 * Settings.TestCurrent;
        drmConfig.NameplateDRM = DrmHelpers.GetNameplate(MeasurementInfo);
        // The secondary tap is the selected tap of the winding not being switched.
        drmConfig.SecondaryTapIndex = Settings.UseXSideTapChanger ? HSideSelectedTapIndex : XSideSelectedTapIndex;
        drmConfig.DynFilterI12DataFactor = DRM_Filter.CalcFilterCoeff_TP1(4000);

        if (Settings.MeasureResistance)
        {
            // Only a resistance measurement enables automatic U2 gain and passes an expected
            // transition resistance.
            drmConfig.AutoSelectGainU2 = true;
            drmConfig.Rt_expected = DrmHelpers.GetOptimalTransitionResistance(TransformerMethodInfo);
        }

        return drmConfig;
    }

    public override void Stop()
    {
        // The base stop runs before recording is stopped.
        base.Stop();
        DRM_Handler.StopRecording(0);
    }

    protected override Task ProcessResultAsync(GotResult measurementResult)
    {
        // Only empty winding resistance results are handled here; all others are ignored.
        if (measurementResult is not GotResultWREmpty result)
            return Task.CompletedTask;

        try
        {
            LogResultInfo(
                (FormattableString)
                    $"### New Result {DrmHelpers.Shortname} WREmpty: RelTime_ms={result.RelTime_ms}, Phase='{result.Phase}', Flags='{result.MeasFlgs}', CH1_R={result.CHR_1.R}, CH2_R={result.CHR_2.R}");

            // The first result of a run sets the meter label to the energized connection of the
            // selected phase.
            if (result.MeasFlgs.bFirst)
            {
                UpdateMeterLabel(_actualViewSettings.Phase);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, $"Unable to process DRM WREmpty Result.");
        }

        return Task.CompletedTask;
    }

    protected override void ProcessResultStatus(GotResultStatus statusResult)
    {
        if (!IsMeasurementRunning)
            return;
        try
        {
            // Takes the H-channel output current when WR_I1valid is set, otherwise the L
            // channel's; status arriving while no measurement runs is ignored.
            var current = statusResult.AtosMode.WR_I1valid
                ? statusResult.Status['H'].Iout
                : statusResult.Status['L'].Iout;

            UpdateMeterCurrentValue(current);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, $"Unable to process Status Result.");
        }
    }

    private Task<Unit> ProcessNewBlockEventAsync(DRM_LiveValues args)
    {
        try
        {
            // A finished block shows zero; otherwise the value at the last result index is shown.
            var motorCurrent = args.Finished ? 0.0f : args.Imotor.UsedImotor.GetValue(args.IdxLastResult);
            UpdateMeterMotorValue(motorCurrent);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, $"Unable to process DRM new block event.");
        }

        return Task.FromResult(Unit.Default);
    }

    private void ProcessNewPeriodicEvent(DRM_PeriodicDataEvent args)
    {
        try
        {
            // Only the first event of a recording, with a config present, announces the current transition as running
            // and send an empty graph for it.
            if (args.PeriodicType == DRM_PeriodicType.First && _drmConfig != null)
            {
                LogResultInfo(
                    (FormattableString)
                        $"### New Result DRM periodic data: actual period: {args.ActualPeriod}, type={args.PeriodicType}");

                SendInitializedNextResult(_drmConfig);

                // Initialized result of the actual transition
                var result = new DrmResult
                {
                    Phase = _actualViewSettings.Phase,
                    FromTapIndex = _drmConfig.TapChangerTransition.TapFrom,
                    ToTapIndex = _drmConfig.TapChangerTransition.TapTo
                };

                // Passing no attachment sends the graph for the new transition without waveforms
                // and moves the graph selection to it.
                CreateAndSendGraphResults(result, null);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, $"Unable to process DRM new periodic event.");
        }
    }

    private async Task<Unit> ProcessDrmFinishedResultAsync(DRM_RecordFinished drmResult)
    {
        try
        {
            LogResultInfo(
                (FormattableString)
                    $"### New Result {DrmHelpers.Shortname} record finished: finished={drmResult.LastResult}, tap index: from {drmResult.Result?.Transition.TapFrom} to {drmResult.Result?.Transition.TapTo}, config tap index: from {drmResult.Config.TapChangerTransition.TapFrom} to {drmResult.Config.TapChangerTransition.TapTo}, stats: {drmResult.Stats}");
            var tasks = new List<Task>();

            // The last record closes the streams, resets the announced tap, refreshes all views
            // and saves the inspection.
            if (drmResult.LastResult)
            {
                // stop file stream
                if (drmResult.Config.FABFileStream != null)
                {
                    drmResult.Config.FABFileStream?.Close();
                    drmResult.Config.FABFileStream = null;
                    // The meters are deactivated here only when a FAB stream was open.
                    _meterService.Deactivate();
                }

                drmResult.Config.LogFileStream_bin?.Close();
                drmResult.Config.LogFileStream_bin = null;
                _actualTapIndexFrom = -1;

                CreateAndSendViewResults();
                tasks.Add(UpdateAndSaveInspectionAsync());
            }
            else
            {
                // A record is kept only when both taps lie in [0, tapCount), differ, and DRM data
                // exists; e.g. with 17 taps, 3 to 4 is kept, while 4 to 4 or 3 to 17 is dropped.
                var tapCount = _resultProvider.GetTapCount();
                if (drmResult.Result != null &&
                    !(drmResult.Result.Transition.TapFrom < 0 || drmResult.Result.Transition.TapFrom >= tapCount ||
                      drmResult.Result.Transition.TapTo < 0 || drmResult.Result.Transition.TapTo >= tapCount ||
                      drmResult.Result.Transition.TapFrom == drmResult.Result.Transition.TapTo)
                    && drmResult.Result?.DRM != null)
                {
                    // Current drop is one minus the minimum level, e.g. LevelMinimum 0.35 gives
                    // 0.65.
                    var resultDto = new DrmMeasurementResultDto(_actualViewSettings.Phase,
                        drmResult.Result.Transition.TapFrom,
                        drmResult.Result.Transition.TapTo)
                    {
                        IsTestRunning = false,
                        DrmCurrentDrop = 1.0 - drmResult.Result.DRM.LevelMinimum
                    };

                    SendMeasurementResult(resultDto);

                    var result = ConvertResult(drmResult);
                    // The result enters the results map before the save task starts, so the saved
                    // set includes it.
                    UpdateNewResult(result);
                    tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));

                    DrmAttachment? attachment = null;
                    // ConvertResult always sets Timestamp, so an attachment is built on this path.
                    if (result.Timestamp != null)
                        attachment = CreateAttachment(drmResult);
                    tasks.Add(UpdateResultAttachmentAsync(result, attachment));

                    CreateAndSendGraphResults(result, attachment);
                }

                // Announces the next transition once per from-tap change, e.g. after 3 to 4 was
                // announced, another config with from-tap 3 sends nothing.
                if (_actualTapIndexFrom != drmResult.Config.TapChangerTransition.TapFrom)
                {
                    SendInitializedNextResult(drmResult.Config);
                }
            }

            // Errors from the save tasks surface here and are logged like any other failure in
            // this handler.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, $"Unable to process DRM Result.");
        }

        return Unit.Default;
    }

    private void SendInitializedNextResult(DRM_Config drmConfig)
    {
        // A running transition carries no current drop, so the user interface shows it as pending.
        var result = new DrmMeasurementResultDto(_actualViewSettings.Phase, drmConfig.TapChangerTransition.TapFrom,
            drmConfig.TapChangerTransition.TapTo)
        {
            IsTestRunning = true,
            DrmCurrentDrop = null
        };

        _actualTapIndexFrom = drmConfig.TapChangerTransition.TapFrom;
        SendMeasurementResult(result);
    }

    private DrmResult ConvertResult(DRM_RecordFinished drmResult)
    {
        // OtherTapIndex takes the H-side selected tap when the X-side changer is used, otherwise
        // the X-side one.
        var result = new DrmResult
        {
            Timestamp = DateTimeOffset.Now,
            WindingIndex = TapController.WindingIndex,
            Phase = _actualViewSettings.Phase,
            FromTapIndex = drmResult.Result.Transition.TapFrom,
            ToTapIndex = drmResult.Result.Transition.TapTo,
            OtherWindingIndex = _resultProvider.GetOtherWindingIndex(),
            OtherTapIndex = Settings.UseXSideTapChanger ? HSideSelectedTapIndex : XSideSelectedTapIndex
        };

        // Summary DRM
        result.SummaryDrm.DrmTotalTime = drmResult.Result.DRM.dt_0_Minimum.sec;
        // Same drop formula as the live DTO, so live and saved values agree.
        result.SummaryDrm.DrmCurrentDrop = 1.0 - drmResult.Result.DRM.LevelMinimum;
        // Slope is stored with the sign flipped.
        result.SummaryDrm.DrmSlope = -drmResult.Result.DRM.MaxSlope;
        result.SummaryDrm.DrmITest = drmResult.Result.DRM.ILevel100;
        result.SummaryDrm.DrmTotalRecordingTime = GetTotalRecordingTime(drmResult.Result.TraceDRM_I);
        if (Settings.TcMeasureMotorCurrent)
        {
            // Slow recording time is set only with motor measurement; otherwise it stays unset.
            result.SummaryDrm.DrmTotalSlowRecordingTime = GetTotalRecordingTime(drmResult.Result.TraceI12slow);
        }

        // Summary Motor
        if (Settings.TcMeasureMotorCurrent)
        {
            // Motor summary values are filled only when motor current is measured.
            result.SummaryMotor.MotorTotalRecordingTime = GetTotalRecordingTime(drmResult.Result.TraceMotor);
            result.SummaryMotor.MotorTotalTime = drmResult.Result.Motor.Duration.sec;
            result.SummaryMotor.MotorInrushCurrent = drmResult.Result.Motor.Imotor_Inrush;
            result.SummaryMotor.MotorMciAcycle = drmResult.Result.Motor.MCI_Acyc;
            result.SummaryMotor.MotorMciAsec = drmResult.Result.Motor.MCI_As;
            result.SummaryMotor.MotorDrmDelayTime = drmResult.Result.DRM.dt_ImoLH_0.sec;
        }

        return result;
    }

    private static double? GetTotalRecordingTime(DRM_Results_Trace? traceData)
    {
        if (traceData == null)
            return null;

        // Time spans n-1 steps, e.g. 1001 values at 0.0001 s give 0.1 s; an empty trace gives 0
        // and a null trace gives null.
        return traceData.Values.Length == 0 ? 0.0 : (traceData.Values.Length - 1) * traceData.Idx_2_s;
    }

    /// <summary>
    /// The DRM current trace is always attached; slow current and motor traces need motor
    /// measurement, and the resistance trace needs MeasureResistance.
    /// </summary>
    private DrmAttachment CreateAttachment(DRM_RecordFinished drmResult)
    {
        var attachment = new DrmAttachment
        {
            WindingIndex = _resultProvider.GetWindingIndex(),
            FromTapIndex = drmResult.Result.Transition.TapFrom,
            ToTapIndex = drmResult.Result.Transition.TapTo,
            Phase = _actualViewSettings.Phase,
            Drm = ConvertTraceDataToDrmData(drmResult.Result.TraceDRM_I)
        };

        if (Settings.TcMeasureMotorCurrent)
        {
            attachment.DrmSlow = ConvertTraceDataToDrmData(drmResult.Result.TraceI12slow);
            attachment.Motor = ConvertTraceDataToDrmData(drmResult.Result.TraceMotor);
        }

        if (Settings.MeasureResistance)
        {
            attachment.Resistance = ConvertTraceDataToDrmData(drmResult.Result.TraceDRM_R);
        }

        return attachment;
    }

    private DrmData ConvertTraceDataToDrmData(DRM_Results_Trace traceData)
    {
        return new DrmData
        {
            StartTime = traceData.GetTime(0),
            TimeStep = traceData.Idx_2_s,
            Level100Percent = traceData.Pegel100,
            Values = traceData.Values.ToArray()
        };
    }

    private void UpdateMeterStartValues(mAtosMeasMode measMode)
    {
        _energizeXSide = measMode.WR_L;

        // Start values per meter: the test current is shown with label "-", and the motor meter
        // shows "Motor" only when motor current is measured.
        _currentMeterParameter.SetStartValues(Settings.TestCurrent, "-", double.NaN);
        _motorMeterParameter.SetStartValues(Settings.TcCurrentRange, Settings.TcMeasureMotorCurrent ? "Motor" : "-", double.NaN);
        // An inactive motor meter stays in the list, so index 1 remains valid.
        _motorMeterParameter.IsActive = Settings.TcMeasureMotorCurrent;
    }

    private string GetMeterLabel(string phase)
    {
        var phaseConf = _resultProvider.GetPhaseConfiguration(phase);
        // The label is the connection of the energized side from this phase's configuration.
        var inverse = WRTrafoMagOptimizer.RelaisInvers.Value;
        var phaseInfo = phaseConf.ToPhaseInfo(Transformer, inverse);
        return _energizeXSide ? phaseInfo.XSideConnection : phaseInfo.HSideConnection;
    }

    private void UpdateMeterLabel(string phase)
    {
        _meterService.UpdateLabel(0, GetMeterLabel(phase));
    }

    protected void UpdateMeterCurrentValue(double actualCurrrent)
    {
        _meterService.UpdateValue(0, actualCurrrent);
    }

    protected void UpdateMeterMotorValue(double actualMotorCurrrent)
    {
        _meterService.UpdateValue(1, actualMotorCurrrent);
    }

    protected override void OnMeasurementRunningChanged(bool isMeasurementRunning)
    {
        if (isMeasurementRunning)
        {
            // Both meters are activated in slot order 0 and 1.
            _meterService.Activate(new[] { _currentMeterParameter, _motorMeterParameter });
        }
        else
        {
            _meterService.Deactivate();
            // Clearing the config and announced tap on stop makes later restart messages and slow
            // periodic events do nothing.
            _drmConfig = null;
            _actualTapIndexFrom = -1;
        }
    }

    private void UpdateNewResult(DrmResult? result)
    {
        // A null result changes nothing.
        if (result == null)
        {
            return;
        }

        if (result.Timestamp != null)
        {
            LogResultSaved(result);

            // A stamped result replaces any entry with the same key; an unstamped one removes the
            // key.
            _resultProvider.ActualResult.Results[result.Key] = result;
        }
        else
        {
            _resultProvider.ActualResult.Results.Remove(result.Key);
        }
    }

    public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
    {
        // Both the kind and the DTO type must match.
        if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not DrmSettingsUpdateDto update)
            throw new ParameterException("Wrong measurement settings.");

        var isInspectionInvalid = false;
        var isResultInvalid = false;
        var sendViewChanged = false;
        var tasks = new List<Task>();

        // Change Settings first!
        if (update.Settings != null)
        {
            // Refuses with false, changing nothing, when the caller hasn't chosen to keep or
            // delete, results exist, and the new settings would invalidate them.
            if (settingsUpdate.DeleteExistingResults == null &&
                GetCompletedTestCount() != 0 &&
                DrmHelpers.DoesNewSettingsInvalidateResults(Settings, update.Settings))
            {
                return false;
            }

            // Turning motor measurement on or off changes the allowed views; a view no longer
            // allowed falls back to the DRM view.
            if (update.Settings.TcMeasureMotorCurrent != Settings.TcMeasureMotorCurrent)
            {
                _allowedViewTypes = GetAllowedViewTypes(update.Settings);
                // Check if the actual view type is in the allowed view types
                if (!_allowedViewTypes.Contains(ConvertViewType(_actualViewSettings.SelectedView)))
                {
                    ActiveViewType = _allowedViewTypes[0];
                    _actualViewSettings.SelectedView = ConvertViewType(ActiveViewType);
                    sendViewChanged = true;
                }
            }

            // Keeping results despite the change stamps a modification-ignored time and forces a
            // result save.
            if (settingsUpdate.DeleteExistingResults == false)
            {
                // Must be marked as modified because ignore result update is NOT marked as using Inpsection or Result!
                _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                isResultInvalid = true;
            }

            // Changing the side, the phase-neutral connection or resistance measurement makes the
            // provider update its layout and resends the views.
            if (Settings.UseXSideTapChanger != update.Settings.UseXSideTapChanger ||
                Settings.UsePhaseNeutralConnection != update.Settings.UsePhaseNeutralConnection ||
                Settings.MeasureResistance != update.Settings.MeasureResistance)
            {
                Settings = update.Settings;
                _resultProvider.OnUpdatedSettings();
                sendViewChanged = true;
                isResultInvalid = true;
            }
            else
            {
                Settings = update.Settings;
            }
            
            // Any settings change saves the inspection so the new settings persist.
            isInspectionInvalid = true;
        }

        // Process options after side effects
        if (settingsUpdate.DeleteExistingResults == true)
        {
            // Deleting results resets the graph selection to the transition 0 to 1 and clears the
            // stored attachments.
            _resultProvider.ClearResults();
            _actualViewSettings.SelectedFromTapIndex = 0;
            _actualViewSettings.SelectedToTapIndex = 1;
            _resultProvider.OnUpdatedSettings();
            tasks.Add(ClearAttachmentsAsync());
            isResultInvalid = true;
            sendViewChanged = true;
            isInspectionInvalid = true;
        }

        // Sent before the view results, so the user interface has the new allowed views first.
        SendActualState();

        if (sendViewChanged)
        {
            CreateAndSendViewResults();
        }

        if (isResultInvalid)
        {
            tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
        }

        if (isInspectionInvalid)
        {
            tasks.Add(UpdateAndSaveInspectionAsync());
        }

        // Attachment clearing, result save and inspection save run together and are all awaited.
        await Task.WhenAll(tasks).ConfigureAwait(false);

        return true;
    }

    private async Task ClearAttachmentsAsync()
    {
        // Holds the single slot so no save can run with a revision the clear has made stale.
        using (await _semaphoreAttachment.EnterAsync())
        {
            var revision = await _attachmentProvider.ClearAllAttachmentAsync(AttachmentsId, _lastAttachmentsRevision)
                .ConfigureAwait(false);
            _lastAttachmentsRevision = revision;
        }
    }

    private async Task UpdateResultAttachmentAsync(DrmResult result, DrmAttachment? attachment)
    {
        using (await _semaphoreAttachment.EnterAsync())
        {
            // Each result key has one attachment; a null attachment is passed on as it is.
            var lastRevision = await _attachmentProvider.SaveAttachmentAsync(AttachmentsId, result.Key,
                _lastAttachmentsRevision, attachment).ConfigureAwait(false);
            _lastAttachmentsRevision = lastRevision;
        }
    }

    public override bool UpdateView(MeasurementViewUpdate viewUpdate)
    {
        var changed = false;
        var graphChanged = false;
        // A view that is not allowed throws, even one the user interface just requested.
        if (viewUpdate.ViewType != ActiveViewType)
        {
            // Safeguard against unknown view type
            if (!_allowedViewTypes.Contains(viewUpdate.ViewType))
                throw new ArgumentOutOfRangeException($"View type '{viewUpdate.ViewType}' is not allowed");

            ActiveViewType = viewUpdate.ViewType;
            _actualViewSettings.SelectedView = ConvertViewType(viewUpdate.ViewType);
            graphChanged = true;
        }

        if (viewUpdate.Parameters.Count > 0)
        {
            var phase = viewUpdate.Parameters.GetOrDefault<string>("drmViewPhase", String.Empty);

            // An empty phase leaves the selection unchanged.
            if (!string.IsNullOrEmpty(phase) && _actualViewSettings.Phase != phase)
            {
                _actualViewSettings.Phase = phase;
                changed = true;
            }
            
        }

        // Important - update active state
        SendActualState();

        // A phase change sends the full view, which includes the graph; a view change alone sends
        // only the graph. The return value reports only the phase change.
        if (changed)
        {
            CreateAndSendViewResults();
        }
        else if (graphChanged)
        {
            CreateAndSendGraphResults();
        }

        return changed;
    }

    public override void UpdateViewParameters(ParametersDictionary parameters)
    {
        if (parameters.Count <= 0) return;

        var changed = false;
        var graphChanged = false;
        var phase = parameters.GetOrDefault<string>("drmViewPhase", String.Empty);

        if (!string.IsNullOrEmpty(phase) && _actualViewSettings.Phase != phase)
        {
            _actualViewSettings.Phase = phase;
            changed = true;
        }

        // Both graph tap indices must be given; the default -1 marks a missing one, so a single
        // index is ignored.
        var graphFromTapIndex = parameters.GetOrDefault<int>("drmGraphFromTapIndex", -1);
        var graphToTapIndex = parameters.GetOrDefault<int>("drmGraphToTapIndex", -1);
        if (graphFromTapIndex >= 0 && graphToTapIndex >= 0)
        {
            _actualViewSettings.SelectedFromTapIndex = graphFromTapIndex;
            _actualViewSettings.SelectedToTapIndex = graphToTapIndex;
            graphChanged = true;
        }

        if (changed)
        {
            CreateAndSendViewResults();
        }
        else if (graphChanged)
        {
            CreateAndSendGraphResults();
        }
    }

    public override async Task OnLeaveMethodAsync()
    {
        // Some View "settings" might have changed. They are stored at the object but not inside the settings to invalidate results!
        if (DoesViewSettingsChanged())
        {
            await UpdateAndSaveInspectionAsync().ConfigureAwait(false);
        }
    }

    private Task UpdateAndSaveInspectionAsync()
    {
        // Counts, last time and a copy of the view state are written to the model before the
        // inspection is saved.
        MeasurementMethod.TestsCompleted = GetCompletedTestCount();
        MeasurementMethod.LastTestTime = GetLastResultTimestamp();
        MeasurementMethod.ViewSettings = new DrmMethodViewSettings(_actualViewSettings);

        return SaveInspectionAsync();
    }

    private bool DoesViewSettingsChanged()
    {
        // With no saved view state, it is always reported as changed.
        if (MeasurementMethod.ViewSettings == null) return true;

        var savedSettings = MeasurementMethod.ViewSettings;
        return !(savedSettings.SelectedView == _actualViewSettings.SelectedView &&
                 savedSettings.Phase == _actualViewSettings.Phase &&
                 savedSettings.SelectedFromTapIndex == _actualViewSettings.SelectedFromTapIndex &&
                 savedSettings.SelectedToTapIndex == _actualViewSettings.SelectedToTapIndex);
    }

    protected override ParametersDictionary GetActualStateParameters()
    {
        // Sent through SendActualState; the allowed views and phases let the user interface limit
        // its choices.
        var parameters = new ParametersDictionary
        {
            ["drmViewPhase"] = _actualViewSettings.Phase,
            ["drmAllowedViewTypes"] = _allowedViewTypes,
            ["drmAllowedPhases"] = TransformerMethodInfo.AvailablePhases
        };

        return parameters;
    }

    private void SendMeasurementResult(DrmMeasurementResultDto? result)
    {
        if (result != null)
        {
            // Null results send nothing.
            SendHubMessage("DrmResult", result);
            LogResultSent(result);
        }
    }

    private void CreateAndSendViewResults()
    {
        // The full view also sends the graph for the current selection.
        var result = _resultProvider.CreateViewResults(_actualViewSettings.Phase);

        SendViewResults(result);
        CreateAndSendGraphResults();
    }

    private void CreateAndSendGraphResults()
    {
        var result = _resultProvider.CreateGraphResults(_actualViewSettings.SelectedView, _actualViewSettings.Phase,
            _actualViewSettings.SelectedFromTapIndex, _actualViewSettings.SelectedToTapIndex);

        SendGraphResults(result);
    }

    private void CreateAndSendGraphResults(DrmResult? result, DrmAttachment? attachment)
    {
        var resultDto =
            _resultProvider.CreateGraphResults(_actualViewSettings.SelectedView, _actualViewSettings.Phase, result,
                attachment);
        // The selection follows the transition actually shown, which may come from the result
        // passed in.
        _actualViewSettings.SelectedFromTapIndex = resultDto.FromTapIndex;
        _actualViewSettings.SelectedToTapIndex = resultDto.ToTapIndex;

        SendGraphResults(resultDto);
    }

    private void SendViewResults(DrmViewResultsDto? viewResults)
    {
        SendHubMessage("DrmViewResults", viewResults);
    }

    private void SendGraphResults(DrmGraphResultsDto? graphResults)
    {
        // Keeps the print parameters equal to the graph last shown.
        _printViewParameters.Phase = graphResults!.Phase;
        _printViewParameters.FromTapIndex = graphResults.FromTapIndex;
        _printViewParameters.ToTapIndex = graphResults.ToTapIndex;
        SendHubMessage("DrmGraphResults", graphResults);
    }

    public override void PrintActualView(IPrinter printer)
    {
        var parameters = GetDefaultPrintParameters();
        // Prints only the measurement graph, for the selected view and the last graph's phase and
        // transition.
        parameters.PrintGraphs = new List<string> { "DRM-GraphMeasurementView" };
        _printViewParameters.CurrentView = _actualViewSettings.SelectedView;
        _resultProvider.ThermalPrint(printer, parameters, _printViewParameters);
    }
}
