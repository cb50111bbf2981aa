/*
 * Drives one short-circuit impedance measurement on the instrument: the driver's impedance
 * procedure (MeasureImpH) at the set test voltage and frequency, with the X side shorted. Each
 * incoming impedance result becomes a DTO that is sent to clients and, when the instrument marks
 * it for storing, kept in the result provider and saved. The optimal test voltage can be detected
 * beforehand through the device-control route (SC_I, SC_II) and set in the settings.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance;

/// <summary>
/// Runs the short-circuit impedance test and turns instrument results into DTOs. Result data,
/// settings and the method model all live in the result provider, so the provider must be
/// initialized before Settings or MeasurementMethod is read. View choice is held locally and copied
/// into the model only when the inspection is saved.
/// </summary>
internal class SciMethod : TransformerMethodBase
{
    private const MeasurementKind OwnMeasurementKind = SciHelpers.SciKind;

    /// <summary>
    /// These are the view types offered to clients. The X-side view is included only when the X
    /// side has more than one tap.
    /// </summary>
    private static readonly List<string> BothSideViewTypes = [SciConstants.SciHSideView, SciConstants.SciXSideView];
    private static readonly List<string> HSideViewTypes = [SciConstants.SciHSideView];

    private readonly SciResultProvider _resultProvider;
    /// <summary>
    /// Sent with every actual-state message; CheckViewSettings stores the allowed view types here
    /// under "sciAllowedViewTypes".
    /// </summary>
    private readonly ParametersDictionary _actualStateMethodParameters = new();
    private List<string> _allowedViewTypes = BothSideViewTypes;
    /// <summary>
    /// This is the working view choice. The model's ViewSettings is replaced with a copy of it only
    /// in UpdateAndSaveInspectionAsync.
    /// </summary>
    private SciMethodViewSettings _actualViewSettings = new();

    /// <summary>
    /// Phase the instrument is measuring now, from the clearing result that opens it; empty when
    /// no phase is running.
    /// </summary>
    private string _actuallyMeasuredPhase = string.Empty;

    public SciMethod(ILogger<SciMethod> logger, IMeasurementControl controller) : base(logger, controller)
    {
        _resultProvider = new SciResultProvider(logger);
        // The H-side view is the default until Initialize applies the stored or derived view
        // settings.
        ActiveViewType = SciConstants.SciHSideView;
    }

    public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

    public override IResultProvider ResultProvider => _resultProvider;

    /// <summary>
    /// Reads through the provider, whose model comes from its MeasurementInfo, so this works only
    /// after _resultProvider.Initialize.
    /// </summary>
    private SciMethodModel MeasurementMethod => _resultProvider.MeasurementMethod;

    private SciMethodSettings Settings
    {
        get => MeasurementMethod.Settings;
        set => MeasurementMethod.Settings = value;
    }

    public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
    {
        // Both the kind and the model type must match, because later code casts the model to
        // SciMethodModel.
        if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind || measurementInfo.MeasurementMethod is not SciMethodModel)
        {
            throw new ParameterException("Wrong measurement method.");
        }

        // Order matters: the base sets up the transformer data that CheckViewSettings uses. The
        // provider must hold the model before view settings are read, and the state is sent last
        // so it includes the allowed view types.
        base.Initialize(measurementInfo, testObjectState, device);
        _resultProvider.Initialize(measurementInfo);
        CheckViewSettings();
        SendActualState();
    }

    private void CheckViewSettings()
    {
        if (MeasurementMethod.ViewSettings is not null)
        {
            _actualViewSettings = new SciMethodViewSettings(MeasurementMethod.ViewSettings);
        }
        else
        {
            // Without stored settings, the side with more taps is shown. For example, H with 3
            // taps and X with 5 taps opens the X-side view.
            _actualViewSettings.DisplayXSide = TransformerMethodInfo.XSideTapCount > TransformerMethodInfo.HSideTapCount;
        }

        // The X-side view is offered only when the X side has more than one tap.
        if (TransformerMethodInfo.XSideTapCount > 1)
        {
            _allowedViewTypes = BothSideViewTypes;
        }
        else
        {
            // A single X-side tap overrides even stored settings: the X-side view is withdrawn and
            // the H-side view forced.
            _allowedViewTypes = HSideViewTypes;
            _actualViewSettings.DisplayXSide = false;
        }

        // Set before SendActualState, which reads this dictionary through
        // GetActualStateParameters.
        _actualStateMethodParameters["sciAllowedViewTypes"] = _allowedViewTypes;
        ActiveViewType = _actualViewSettings.DisplayXSide ? SciConstants.SciXSideView : SciConstants.SciHSideView;
    }

    public override async Task LoadResultsAsync()
    {
        await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);
        // The view is resent after loading, so clients see the loaded results before the settings
        // check runs.
        CreateAndSendViewResults();
        await CheckSettingsAsync().ConfigureAwait(false);
    }

    protected override int GetCompletedTestCount() => _resultProvider.GetCompletedTestCount();

    protected override int CalculateTestCount() => SciHelpers.CalculateTestCount(TransformerMethodInfo);

    protected override DateTimeOffset? GetLastResultTimestamp() => _resultProvider.GetLastResultTimestamp();

    protected override bool CheckLicense() => SciHelpers.CheckLicense(Controller.GetValidOptions());

    protected override ParametersDictionary GetActualStateParameters() => _actualStateMethodParameters;

    public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
    {
        return Task.FromResult(Start(startParameters));
    }

    private bool Start(StartMeasurementParameters startParameters)
    {
        // Returns false without an error when the base state forbids starting. An unavailable
        // mode, by contrast, throws.
        if (!CanStart)
        {
            return false;
        }

        LogMeasurementStart(startParameters);
        UpdateRecentInfo();

        // Cleared so that no phase from an earlier run counts as running until a new clearing
        // result arrives.
        _actuallyMeasuredPhase = string.Empty;
        var mode = startParameters.Mode;
        if (!GetAvailableModes().Contains(mode))
        {
            throw new ArgumentException($"Mode not available {mode}.", nameof(mode));
        }

        // Impedance setup on the H side at the set voltage, measured as a sweep of the one test
        // frequency: the sweep is the driver's routine that shorts the X side (SCI relays).
        TRMeasureParameter parameter = new()
        {
            Caption = new mAtosCaption(SciHelpers.Shortname),
            MeasureTime = new(TRMeasureTime.eMeasMode.Single, TRMeasureTime.Normal),
            TRMeasureSetup = TRMeasureSetup.Imp_H,
            TRMeasMode = TRMeasureMode.Imp,
            GainN = TRGainMode.Gain_Nauto,
            GainX = TRGainMode.Gain_Xauto,
            GainI = TRGainMode.Gain_Itauto,
            TRNorInv = TRNorInvMode.NorInv_Normal,
            TRTestVolt = new TRTestVoltage(Settings.TestVoltage),
            FrequencySweep = new TRFrequencySweep([Settings.TestFrequency]),
            GoParameter = new mAtosGoParameter(SciHelpers.Shortname, mode, true)
        };

        // The transformer combination code of the method info goes to the device together with the
        // measurement parameters.
        return Device.StartTRMeasure(DeviceControlDev.eTRMeasureMode.MeasureImpHSweep, parameter, TransformerMethodInfo.TrTrafoCombinationKz);
    }

    protected override async Task ProcessResultAsync(GotResult measurementResult)
    {
        // Only impedance-mode transformer results that name a phase are processed; anything else
        // is ignored silently.
        if (measurementResult is not GotResultTR trResult || trResult.ACMode != GotResultTR.eACMode.Imp || string.IsNullOrEmpty(trResult.Phase))
        {
            return;
        }

        try
        {
            LogResultInfo($"### New Result {SciHelpers.Shortname}: RelTime_ms={trResult.RelTime_ms}, Phase='{trResult.Phase}', Flags='{trResult.MeasFlgs}', Z1={trResult.Z1}");

            // Only the first character of the reported phase is used, both as the key and as the
            // running-phase marker.
            string phase = trResult.Phase[0].ToString();
            SciMeasurementResultDto resultDto = new()
            {
                HSideTapIndex = HSideSelectedTapIndex,
                XSideTapIndex = XSideSelectedTapIndex,
                Phase = phase
            };

            // The clearing result opens the phase: it is sent without values and removes a stored
            // result of that phase and taps.
            if (trResult.MeasFlgs.bClear)
            {
                _actuallyMeasuredPhase = phase;
                resultDto.IsTestRunning = true;
                _resultProvider.ActualResult.Results.Remove(resultDto.Key);
                SendMeasurementResult(resultDto);
                return;
            }

            // Results carrying none of the show, store or last flags are neither sent nor stored.
            if (!(trResult.MeasFlgs.bShow || trResult.MeasFlgs.bStore || trResult.MeasFlgs.bLast))
            {
                return;
            }

            if (trResult.MeasFlgs.bLast)
            {
                // Cleared before the comparison below, so the final result of a phase is sent with
                // IsTestRunning false.
                _actuallyMeasuredPhase = string.Empty;
            }

            // A result for a phase other than the one opened by the last clearing result is sent
            // as not running.
            resultDto.IsTestRunning = phase == _actuallyMeasuredPhase;
            // With a NaN impedance the DTO is sent with only taps and phase. Its Timestamp stays
            // null, so it is not stored even when the store flag is set.
            if (!double.IsNaN(trResult.Z1.Magnitude))
            {
                SciHelpers.FillResult(resultDto, trResult, Settings.TestFrequency);
                resultDto.RelativeImpedance = _resultProvider.GetRelativeImpedance(resultDto.Impedance, resultDto.HSideTapIndex);
            }

            SendMeasurementResult(resultDto);

            var tasks = new List<Task>();
            // Storing copies the DTO into a new SciResult and replaces any earlier result with the
            // same taps and phase. The save then runs alongside the inspection update below.
            if (trResult.MeasFlgs.bStore && resultDto.Timestamp is not null)
            {
                SciResult stored = new();
                stored.CopyValuesFrom(resultDto);
                _resultProvider.ActualResult.Results[stored.Key] = stored;
                tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
            }

            if (trResult.MeasFlgs.bLast)
            {
                // The last result refreshes the completed count, last test time and view settings
                // in the inspection, and resends the whole view.
                tasks.Add(UpdateAndSaveInspectionAsync());
                CreateAndSendViewResults();
            }

            // Awaiting inside the try means that failed saves are also logged as warnings and not
            // thrown to the caller.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Unable to process SCI result.");
        }
    }

    /// <summary>
    /// DeleteExistingResults has three states. Null means no decision, false keeps the results and
    /// records that the change was ignored, and true clears them.
    /// </summary>
    public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
    {
        if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not SciSettingsUpdate sciSettingsUpdate)
        {
            throw new ParameterException("Wrong measurement settings.");
        }

        var isInspectionUpdated = false;
        var areResultsUpdated = false;

        if (sciSettingsUpdate.Settings is not null)
        {
            // With stored results and no choice about them, settings that make them incomparable
            // are refused.
            if (settingsUpdate.DeleteExistingResults is null
                && GetCompletedTestCount() > 0
                && SciHelpers.DoesNewSettingsInvalidateResults(Settings, sciSettingsUpdate.Settings))
            {
                return false;
            }

            if (settingsUpdate.DeleteExistingResults == false)
            {
                // The ignore time is written on the results, so the results document has to be
                // saved as well.
                _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                areResultsUpdated = true;
            }

            // The settings are replaced even when deletion is requested; the clearing below
            // follows in the same call.
            Settings = sciSettingsUpdate.Settings;
            isInspectionUpdated = true;
        }

        // Deletion works even without new settings, because it is checked outside the settings
        // block.
        if (settingsUpdate.DeleteExistingResults == true)
        {
            _resultProvider.ClearResults();
            // TestsCompleted is zeroed here, and UpdateAndSaveInspectionAsync recomputes it from
            // the now-empty results.
            MeasurementMethod.TestsCompleted = 0;
            areResultsUpdated = true;
            isInspectionUpdated = true;
        }

        // Clients are updated before the saves start, so they see the change even if a save later
        // fails.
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

    public override bool UpdateView(MeasurementViewUpdate viewUpdate)
    {
        // Selecting the current view does nothing and returns false. An unknown or withdrawn view
        // type throws.
        if (viewUpdate.ViewType == ActiveViewType)
        {
            return false;
        }

        if (!_allowedViewTypes.Contains(viewUpdate.ViewType))
        {
            throw new ArgumentOutOfRangeException(nameof(viewUpdate.ViewType), viewUpdate.ViewType, "Invalid view type.");
        }

        ActiveViewType = viewUpdate.ViewType;
        _actualViewSettings.DisplayXSide = viewUpdate.ViewType == SciConstants.SciXSideView;

        SendActualState();
        CreateAndSendViewResults();
        return true;
    }

    public override void ChangeTapPositions(int? hSideTapIndex, int? xSideTapIndex)
    {
        base.ChangeTapPositions(hSideTapIndex, xSideTapIndex);

        // The view lists the taps of one side at the selected tap of the other, so a change of
        // the other side's tap changes the list.
        if ((hSideTapIndex != null && ActiveViewType == SciConstants.SciXSideView) || (xSideTapIndex != null && ActiveViewType == SciConstants.SciHSideView))
        {
            CreateAndSendViewResults();
        }
    }

    public override async Task OnLeaveMethodAsync()
    {
        // The inspection is saved on leaving only when there are no stored view settings or the
        // X-side choice changed.
        if (MeasurementMethod.ViewSettings is null || MeasurementMethod.ViewSettings.DisplayXSide != _actualViewSettings.DisplayXSide)
        {
            await UpdateAndSaveInspectionAsync().ConfigureAwait(false);
        }
    }

    public override void PrintActualView(Peldetix.Device.Driver.Lib.Printer.IPrinter printer)
    {
        _resultProvider.ThermalPrint(printer, GetDefaultPrintParameters());
    }

    private void SendMeasurementResult(SciMeasurementResultDto result)
    {
        SendHubMessage(SciConstants.SciResult, result);
        LogResultSent(result);
    }

    private void CreateAndSendViewResults()
    {
        SendHubMessage(SciConstants.SciViewResults, _resultProvider.CreateViewResults(ActiveViewType, HSideSelectedTapIndex, XSideSelectedTapIndex));
    }

    private Task UpdateAndSaveInspectionAsync()
    {
        // These counts are derived from the stored results and not tracked incrementally, so
        // removals and clearing are reflected. The view settings are copied, so later view changes
        // do not alter the model until the next save.
        MeasurementMethod.TestsCompleted = GetCompletedTestCount();
        MeasurementMethod.LastTestTime = GetLastResultTimestamp();
        MeasurementMethod.ViewSettings = new SciMethodViewSettings(_actualViewSettings);
        return SaveInspectionAsync();
    }
}
