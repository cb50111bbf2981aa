/*
 * Drives one turns-ratio measurement session on the instrument, for either turns-ratio kind (TRPS
 * here, TR in the turns-ratio part); the kind supplies its names and differences. It configures
 * and starts ratio measurements, turns each incoming result into a DTO that is sent to clients and
 * stored in the result provider, and saves results and the inspection model. The result provider
 * owns the method model, its settings and the stored results; this class keeps the live state
 * around them, namely the active view, the rated ratio for the current taps and the phase being
 * measured. Initialize must run first, because settings and view settings are read through the
 * initialized provider. Live voltage goes to the meter service while a measurement runs.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.Report;
using Peldetix.Service.Device;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.TurnsRatioPst;

internal abstract class TurnsRatioMethod<TModel, TResults> : TransformerMethodBase
    where TModel : MeasurementMethodBase, ITurnsRatioMethodModel
    where TResults : MeasurementResultBase, ITurnsRatioResultsModel, new()
    {
    /// <summary>The kind this method serves.</summary>
    protected abstract MeasurementKind OwnMeasurementKind { get; }

    /// <summary>
    /// The kind's prefix of its view types and hub messages ("Trps", "Tr"); upper case, it is the
    /// measurement caption.
    /// </summary>
    protected abstract string NamePrefix { get; }

    protected abstract string Shortname { get; }

    /// <summary>Sign applied to the measured angle.</summary>
    protected virtual int AngleSign => 1;

    /// <summary>Adapts the tap controller parameter of a Taps measurement to the kind.</summary>
    protected virtual void ConfigureTapController(DeviceControlDev.TapControllerParameter tapControllerParameter)
        {
        }

    private readonly IMeterService _meterService;
    /// <summary>
    /// Meter setup for the live test voltage: Start sets its start values, and it is activated or
    /// deactivated as the running state changes.
    /// </summary>
    private readonly MeterParameter _voltageMeterParameter;

    private readonly TurnsRatioResultProvider<TModel, TResults> _resultProvider;
    /// <summary>
    /// Extra parameters sent with the actual state; CheckViewSettings fills in the allowed view
    /// types.
    /// </summary>
    private readonly ParametersDictionary _actualStateMethodParameters = new();

    private readonly List<string> BothSideViewTypes;
    private readonly List<string> HSideViewTypes;
    private readonly List<string> XSideViewTypes;
    private string HSideViewType => NamePrefix + "HSideView";
    private string XSideViewType => NamePrefix + "XSideView";

    /// <summary>
    /// View types a client may switch to; this narrows to the H-side view alone when the X side has
    /// at most one tap.
    /// </summary>
    private List<string> _allowedViewTypes;
    /// <summary>
    /// Rated ratio for the currently selected taps, recalculated after tap changes, settings
    /// updates and result loading; null when rated voltages are missing.
    /// </summary>
    private double? _actualRatedRatio;
    /// <summary>
    /// Phase the instrument is measuring now, taken from a first result whose phase is a letter
    /// followed by '*'; empty when no phase is running.
    /// </summary>
    private string _actuallyMeasuredPhase = string.Empty;
    private TrpsMethodViewSettings _actualViewSettings = new();

    protected TurnsRatioMethod(ILogger logger, IMeasurementControl controller, IMeterService meterService, TurnsRatioResultProvider<TModel, TResults> resultProvider) : base(logger, controller)
        {
        _meterService = meterService;
        BothSideViewTypes = new() { HSideViewType, XSideViewType };
        HSideViewTypes = new() { HSideViewType };
        XSideViewTypes = new() { XSideViewType };
        _allowedViewTypes = BothSideViewTypes;

        _voltageMeterParameter = new MeterParameter(
            "TrVoltage",
            TurnsRatioHelpers.FormatTestVoltageWithUnit);
        _resultProvider = resultProvider;

        ActiveViewType = _allowedViewTypes[0];
        IsContinuousAvailable = true;
        }

    public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

    public override IResultProvider ResultProvider => _resultProvider;
    private TModel MeasurementMethod => _resultProvider.MeasurementMethod;
    private TrpsMethodSettings Settings
        {
        get => MeasurementMethod.Settings;
        set => MeasurementMethod.Settings = value;
        }

    /// <summary>
    /// The tap controller follows the active view: the H-side view uses the H-side controller, the
    /// X-side view the X-side one, and any other view gets none.
    /// </summary>
    public override TapController? TapController => ActiveViewType switch
        {
        var viewType when viewType == HSideViewType => TransformerMethodInfo.HSideTapController,
        var viewType when viewType == XSideViewType => TransformerMethodInfo.XSideTapController,
        _ => null
        };

    public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
        {
        // Both the kind and the model type must belong to this method; otherwise initialization
        // stops with a ParameterException.
        if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || measurementInfo.MeasurementMethod is not TModel)
            {
            throw new ParameterException("Wrong measurement method.");
            }

        base.Initialize(measurementInfo, testObjectState, device);
        // The provider is initialized before CheckViewSettings and SendActualState because
        // MeasurementMethod, and with it the stored view settings, is read through the provider.
        _resultProvider.Initialize(measurementInfo);
        CheckViewSettings();
        SendActualState();
        }

    private void CheckViewSettings()
        {
        var hTaps = TransformerMethodInfo.HSideTapCount;
        var xTaps = TransformerMethodInfo.XSideTapCount;

        if (MeasurementMethod.ViewSettings is not null)
            {
            _actualViewSettings = new TrpsMethodViewSettings(MeasurementMethod.ViewSettings);
            }
        else
            {
            // Without stored view settings, the side with more taps is shown: 1 H-side tap and 17
            // X-side taps start on the X-side view, while equal counts start on the H side.
            _actualViewSettings.DisplayXSide = xTaps > hTaps;
            }

        if (hTaps > 1 && xTaps > 1)
            {
            _allowedViewTypes = BothSideViewTypes;
            }
        else if (xTaps > 1)
            {
            _allowedViewTypes = BothSideViewTypes;
            }
        else
            {
            // With at most one X-side tap only the H-side view is allowed, and any stored choice
            // of the X side is overridden.
            _allowedViewTypes = HSideViewTypes;
            _actualViewSettings.DisplayXSide = false;
            }

        _actualStateMethodParameters[char.ToLowerInvariant(NamePrefix[0]) + NamePrefix[1..] + "AllowedViewTypes"] = _allowedViewTypes;
        ActiveViewType = _actualViewSettings.DisplayXSide ? XSideViewType : HSideViewType;
        }

    public override async Task LoadResultsAsync()
        {
        // The view results sent below are built from the results loaded here, so loading has to
        // finish first.
        await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);
        UpdateActualRatedRatio();
        CreateAndSendViewResults();
        await CheckSettingsAsync().ConfigureAwait(false);
        }

    protected override int GetCompletedTestCount()
        {
        return _resultProvider.GetCompletedTestCount();
        }

    protected override int CalculateTestCount()
        {
        return TrpsHelpers.CalculateTestCount(TransformerMethodInfo);
        }

    protected override DateTimeOffset? GetLastResultTimestamp()
        {
        return _resultProvider.GetLastResultTimestamp();
        }

    public override string[] GetAvailableModes()
        {
        var modes = new List<string>(base.GetAvailableModes());
        // The Taps mode is offered only when the tap controller of the active view has a tap
        // changer.
        if (TapController?.TapChanger is not null)
            {
            modes.Add("Taps");
            }

        return modes.ToArray();
        }

    public override string[] GetAvailableTapModes()
        {
        // With no tap changer the list is empty; otherwise the single-phase or the all-phase mode
        // set applies.
        return TapController?.TapChanger is null ? [] : (TransformerMethodInfo.IsSinglePhase ? SinglePhaseModes : AllPhaseModes);
        }

    public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
        {
        // Start runs synchronously, and its outcome is wrapped in a completed task.
        return Task.FromResult(Start(startParameters));
        }

    private bool Start(StartMeasurementParameters startParameters)
        {
        // When CanStart is false, this returns false without starting and without throwing.
        if (!CanStart)
            {
            return false;
            }

        LogMeasurementStart(startParameters);
        UpdateRecentInfo();

        _actuallyMeasuredPhase = string.Empty;
        var mode = startParameters.Mode;
        var modes = GetAvailableModes();
        // A mode outside GetAvailableModes throws ArgumentException before anything is sent to the
        // instrument.
        if (!modes.Contains(mode))
            {
            throw new ArgumentException($"Mode not available {mode}.", nameof(mode));
            }

        // The measurement runs continuously in ratio mode with automatic gains and NorInv_Auto;
        // the test voltage comes from the settings and the phase displacement from the test
        // object's phase shift.
        TRMeasureParameter param = new()
            {
            Caption = new(NamePrefix.ToUpperInvariant()),
            MeasureTime = new(TRMeasureTime.eMeasMode.Cont, TRMeasureTime.Normal),
            TRMeasureSetup = TRMeasureSetup.TR_H_hl,
            Freq = mATOS.Freq_55Hz,
            TRMeasMode = TRMeasureMode.Ratio,
            GainN = TRGainMode.Gain_Nauto,
            GainX = TRGainMode.Gain_Xauto,
            GainI = TRGainMode.Gain_Itauto,
            TRNorInv = TRNorInvMode.NorInv_Auto,
            TRTestVolt = new TRTestVoltage(Settings.Voltage),
            PhaseDisplacement = new TRPhaseDisplacement(TransformerMethodInfo.PhaseShift)
            };

        var goMode = mode;

        // In Taps mode the tap controller parameter, as the kind configures it, is attached, and
        // the go mode becomes the tap mode from the start parameters instead of "Taps".
        if (mode == "Taps")
            {
            var tapsMeasurementParameters = ExtractTapsControlParameters(startParameters.Parameters);
            var tapControllerParameter = CreateTapControllerParameter(tapsMeasurementParameters);
            ConfigureTapController(tapControllerParameter);

            param.TapControllerParameter = tapControllerParameter;
            goMode = tapsMeasurementParameters.TapMode;
            }

        param.GoParameter = new mAtosGoParameter("Go", goMode, true);

        // The first character of the go mode selects, through GetPhaseConnection, the phase whose
        // H-side connection is given to the meter at start.
        var phaseInfo = GetPhaseConnection(goMode[0].ToString());
        _voltageMeterParameter.SetStartValues(Settings.Voltage, phaseInfo.HSideConnection, 0);

        return Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.MeasureRatio, param, TransformerMethodInfo.TrTrafoCombinationKz);
        }

    public override bool GoContinuous()
        {
        // Returns true whether or not the command was queued; nothing is sent when CanGoContinuous
        // is false.
        if (!CanGoContinuous)
            {
            return true;
            }

        Device.NewParameter.Enqueue(TRMeasureTime.GoCont);
        return true;
        }

    public override bool GoNext()
        {
        // Same contract as GoContinuous: the GoNext command is queued only when it is allowed, and
        // true is returned either way.
        if (!CanGoNext)
            {
            return true;
            }

        Device.NewParameter.Enqueue(TRMeasureTime.GoNext);
        return true;
        }

    protected override async Task ProcessResultAsync(GotResult measurementResult)
        {
        // Only ratio TR results are handled; anything else returns at once.
        if (measurementResult is not GotResultTR trResult || trResult.ACMode != GotResultTR.eACMode.Ratio)
            {
            return;
            }

        try
            {
            LogResultInfo($"### New Result {Shortname}: RelTime_ms={trResult.RelTime_ms}, Phase='{trResult.Phase}', Flags='{trResult.MeasFlgs}', VoltageRatio={trResult.Turnsratio}");

            TrpsMeasurementResultDto measurementResultDto = new()
                {
                HSideTapIndex = HSideSelectedTapIndex,
                XSideTapIndex = XSideSelectedTapIndex
                };

            // A result flagged first and clear opens a new test. Its DTO carries only the phase
            // letter and the taps, so it is sent without values. UpdateNewResult then removes the
            // stored entry, because the DTO's Timestamp stays null.
            if (trResult.MeasFlgs.bFirst && trResult.MeasFlgs.bClear)
                {
                measurementResultDto.Phase = trResult.Phase[0].ToString();
                // A two-character phase ending in '*' marks the phase now being measured; it
                // becomes the running phase and sets the meter label.
                if (trResult.Phase.EndsWith('*') && trResult.Phase.Length == 2)
                    {
                    _actuallyMeasuredPhase = measurementResultDto.Phase;
                    UpdateMeterLabel(_actuallyMeasuredPhase);
                    }

                SendMeasurementResult(measurementResultDto);
                UpdateNewResult(measurementResultDto);
                }
            else if (trResult.Phase.Length > 1)
                {
                // Any other multi-character phase only carries live voltage, which goes to the
                // meter.
                UpdateMeterValue(trResult.U1.Magnitude);
                }
            else
                {
                // On the last result the running phase is cleared first, so the IsTestRunning
                // comparison below comes out false for a non-empty phase.
                if (trResult.MeasFlgs.bLast)
                    {
                    _actuallyMeasuredPhase = string.Empty;
                    }

                if (trResult.MeasFlgs.bShow || trResult.MeasFlgs.bStore || trResult.MeasFlgs.bLast)
                    {
                    measurementResultDto.Phase = trResult.Phase;
                    measurementResultDto.IsTestRunning = trResult.Phase == _actuallyMeasuredPhase;

                    // A NaN ratio leaves the values, Timestamp and verdict null, so storing such a
                    // result deletes the entry instead of saving one.
                    if (!double.IsNaN(trResult.Turnsratio))
                        {
                        measurementResultDto.Timestamp = DateTimeOffset.Now;
                        // Error and verdict use the rated ratio for the taps selected now: ratio
                        // 1.02 against rated 1.00 gives error 0.02, which fails when MaxError is
                        // 0.005.
                        var actualError = TrpsHelpers.GetError(trResult.Turnsratio, _actualRatedRatio);
                        var actualTestPassed = TrpsHelpers.GetTestPassed(actualError, Settings.MaxError);

                        measurementResultDto.ITest = trResult.Itrms;
                        measurementResultDto.Angle = trResult.Angle_deg * AngleSign;
                        measurementResultDto.VoltageRatio = trResult.Turnsratio;
                        measurementResultDto.Error = actualError;
                        measurementResultDto.TestPassed = actualTestPassed;
                        }

                    SendMeasurementResult(measurementResultDto);

                    Task updateTask = Task.CompletedTask, saveInspectionTask = Task.CompletedTask;
                    // A stored result is put into the provider before its save starts; the
                    // inspection save started on the last result runs alongside it, and both are
                    // awaited together.
                    if (trResult.MeasFlgs.bStore)
                        {
                        UpdateNewResult(measurementResultDto);
                        updateTask = SaveResultsAsync(_resultProvider.ActualResult);
                        }

                    if (trResult.MeasFlgs.bLast)
                        {
                        saveInspectionTask = UpdateAndSaveInspectionAsync();
                        // The meter is set back to zero after the last result.
                        UpdateMeterValue(0);
                        }

                    await Task.WhenAll(updateTask, saveInspectionTask).ConfigureAwait(false);
                    }
                }
            }
        catch (Exception exc)
            {
            // Any failure while handling one result is logged as a warning and not rethrown to the
            // caller.
            Logger.LogWarning(exc, "Unable to process TRPS Result.");
            }
        }

    private PhaseInfo GetPhaseConnection(string phase)
        {
        var phaseIndex = phase.GetPhaseIndex();
        var phaseInfos = _resultProvider.PhaseInfos;

        // An index past the known phase infos falls back to a PhaseInfo built from the phase text
        // alone.
        return phaseIndex >= phaseInfos.Count ? new PhaseInfo(phase) : phaseInfos[phaseIndex];
        }

    private void UpdateMeterLabel(string phase)
        {
        var phaseInfo = GetPhaseConnection(phase);
        _meterService.UpdateLabel(0, phaseInfo.HSideConnection, 0);
        }

    protected void UpdateMeterValue(double actualVoltage)
        {
        // A NaN voltage is shown as 0.
        _meterService.UpdateValues([double.IsNaN(actualVoltage) ? 0 : actualVoltage]);
        }

    protected override void OnMeasurementRunningChanged(bool isMeasurementRunning)
        {
        if (isMeasurementRunning)
            {
            _meterService.Activate(_voltageMeterParameter);
            }
        else
            {
            _meterService.Deactivate();
            }
        }

    protected override ParametersDictionary GetActualStateParameters()
        {
        return _actualStateMethodParameters;
        }

    public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
        {
        if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not TrpsSettingsUpdate trpsSettingsUpdate)
            {
            throw new ParameterException("Wrong measurement settings.");
            }

        var hasNewSettings = false;
        var hasNewSavedResults = false;
        var hasNewViewSettings = false;

        if (trpsSettingsUpdate.Settings is not null)
            {
            // When results are stored and no choice about deleting them was sent, settings that
            // change the test voltage are refused: false is returned before anything changes.
            if (trpsSettingsUpdate.DeleteExistingResults is null && GetCompletedTestCount() > 0)
                {
                if (TrpsHelpers.DoesNewSettingsInvalidateResults(Settings, trpsSettingsUpdate.Settings))
                    {
                    return false;
                    }
                }

            // A new MaxError changes the verdicts in the view, so the view results are rebuilt.
            if (!Settings.MaxError.AreValuesEquals(trpsSettingsUpdate.Settings.MaxError))
                {
                hasNewViewSettings = true;
                }

            // This is true only when DeleteExistingResults is explicitly false, because the lifted
            // ! keeps null as null and ?? turns it into false. Keeping the results under new
            // settings records the time that choice was made.
            if (!trpsSettingsUpdate.DeleteExistingResults ?? false)
                {
                _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                hasNewSavedResults = true;
                }

            Settings = trpsSettingsUpdate.Settings;
            hasNewSettings = true;
            }

        // Deleting results clears the stored results and resets the completed count. It also
        // forces the view to be resent and both results and inspection to be saved.
        if (settingsUpdate.DeleteExistingResults == true)
            {
            _resultProvider.ClearResults();
            hasNewSavedResults = true;
            hasNewViewSettings = true;
            MeasurementMethod.TestsCompleted = 0;
            hasNewSettings = true;
            }

        // The rated ratio and the state are refreshed on every accepted update, even one that
        // carries no settings and no deletion.
        UpdateActualRatedRatio();
        SendActualState();

        if (hasNewViewSettings)
            {
            CreateAndSendViewResults();
            }

        Task saveResultTask = Task.CompletedTask, saveInspectionTask = Task.CompletedTask;
        if (hasNewSavedResults)
            {
            saveResultTask = SaveResultsAsync(_resultProvider.ActualResult);
            }

        if (hasNewSettings)
            {
            saveInspectionTask = UpdateAndSaveInspectionAsync();
            }

        await Task.WhenAll(saveResultTask, saveInspectionTask).ConfigureAwait(false);

        return true;
        }

    public override bool UpdateView(MeasurementViewUpdate viewUpdate)
        {
        // Asking for the view already shown does nothing and returns false; a view type that is
        // not allowed throws.
        if (viewUpdate.ViewType == ActiveViewType)
            {
            return false;
            }

        if (!_allowedViewTypes.Contains(viewUpdate.ViewType))
            {
            throw new ArgumentOutOfRangeException(nameof(viewUpdate.ViewType), viewUpdate.ViewType, "Invalid view type.");
            }

        ActiveViewType = viewUpdate.ViewType;
        _actualViewSettings.DisplayXSide = viewUpdate.ViewType == XSideViewType;

        SendActualState();
        CreateAndSendViewResults();

        return true;
        }

    public override void ChangeTapPositions(int? hSideTapIndex, int? xSideTapIndex)
        {
        base.ChangeTapPositions(hSideTapIndex, xSideTapIndex);
        UpdateActualRatedRatio();

        // View results are rebuilt only when the tap of the other side changes: an H-side change
        // in the X-side view, or an X-side change in the H-side view.
        if ((hSideTapIndex != null && ActiveViewType == XSideViewType) || (xSideTapIndex != null && ActiveViewType == HSideViewType))
            {
            CreateAndSendViewResults();
            }
        }

    private void SendMeasurementResult(TrpsMeasurementResultDto measurementResult)
        {
        SendHubMessage(NamePrefix + "Result", measurementResult);
        LogResultSent(measurementResult);
        }

    private Task UpdateAndSaveInspectionAsync()
        {
        // Before saving, the model gets the current completed count, the latest result time and a
        // new TrpsMethodViewSettings built from the live view settings.
        MeasurementMethod.TestsCompleted = GetCompletedTestCount();
        MeasurementMethod.LastTestTime = GetLastResultTimestamp();
        MeasurementMethod.ViewSettings = new TrpsMethodViewSettings(_actualViewSettings);

        return SaveInspectionAsync();
        }

    public override async Task OnLeaveMethodAsync()
        {
        // Leaving the method saves the inspection only when no view settings are stored or the
        // shown side differs from the stored one.
        if (DoesViewSettingsChanged())
            {
            await UpdateAndSaveInspectionAsync().ConfigureAwait(false);
            }
        }

    private bool DoesViewSettingsChanged()
        {
        if (MeasurementMethod.ViewSettings is null)
            {
            return true;
            }

        var methodModelViewSettings = MeasurementMethod.ViewSettings;
        var actualViewSettings = _actualViewSettings;
        if (methodModelViewSettings.DisplayXSide != actualViewSettings.DisplayXSide)
            {
            return true;
            }

        return false;
        }

    private void UpdateNewResult(TrpsResult result)
        {
        // A result without a Timestamp removes any stored entry under its Key; otherwise it
        // replaces or adds that entry.
        if (result.Timestamp is null)
            {
            _ = _resultProvider.ActualResult.Results.Remove(result.Key);
            }
        else
            {
            _resultProvider.ActualResult.Results[result.Key] = result;
            }
        }

    private void UpdateActualRatedRatio()
        {
        // Named arguments bind the tap-index form, not the rated-voltage (double?, double?) one.
        _actualRatedRatio = _resultProvider.GetRatedVoltageRatio(hSideTapIndex: HSideSelectedTapIndex, xSideTapIndex: XSideSelectedTapIndex);
        }

    private void CreateAndSendViewResults()
        {
        var viewResults = _resultProvider.CreateViewResults(ActiveViewType, HSideSelectedTapIndex, XSideSelectedTapIndex);
        SendViewResults(viewResults);
        }

    private void SendViewResults(TrpsViewResultsDto viewResults)
        {
        SendHubMessage(NamePrefix + "ViewResults", viewResults);
        }

    public override void PrintActualView(IPrinter printer)
        {
        // Printing uses the currently selected taps of both sides together with the default print
        // parameters.
        TrpsPrintViewParameters printViewParameters = new()
            {
            Taps = new ActualTaps(HSideSelectedTapIndex, XSideSelectedTapIndex)
            };
        _resultProvider.ThermalPrint(printer, GetDefaultPrintParameters(), printViewParameters);
        }
    }
