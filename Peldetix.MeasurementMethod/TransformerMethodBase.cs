/*
 * Provides the shared transformer behaviour for measurement methods: the phase modes offered, the
 * handling of tap positions on the H and X sides, the tap-changer dialog messages, and the
 * conversion of start parameters into device tap-controller settings. Initialize copies the
 * selected tap indices into both side controllers, and later tap changes from any source end in
 * ChangeTapPositions. ChangeTapPositions range-checks the indices, writes them into
 * TestObjectState and sends the actual state. The tap-changer notifications share one pending
 * TapChanger message, created by a query or an automatic countdown and cleared once it has been
 * sent with Done set.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.Dtos;

namespace Peldetix.MeasurementMethod;

/// <summary>
///     Common base class for all transformer measurement methods.
/// </summary>
public abstract class TransformerMethodBase : TestObjectMethodBase
{
    /// <summary>
    ///     All possible phase modes (names)
    /// </summary>
    protected static readonly string[] SinglePhaseModes = new[] { "A" };

    /// <summary>
    /// Three-phase transformers can measure a single leg or all three together ("ABC");
    /// single-phase transformers only offer "A".
    /// </summary>
    protected static readonly string[] ThreePhaseModes = { "A", "B", "C" };
    protected static readonly string[] AllPhaseModes = { "A", "B", "C", "ABC" };
    /// <summary>
    /// Adds the optimized tap sequence mode after the four phase modes, giving A, B, C, ABC and
    /// "ABC,CBA,ABC,...".
    /// </summary>
    protected static readonly string[] AllTapsPhaseModes = AllPhaseModes.Union(new[] { TapsOptimizedMode }).ToArray();
    protected const string TapsControlStartParameterKey = "tapsControl";
    protected const string GoTapsMode = "Taps";
    protected const string TapsOptimizedMode = "ABC,CBA,ABC,...";
    protected const string AbcPhaseMode = "ABC";

    /// <summary>
    /// Positions within AllPhaseModes; A_PhaseModeIndex also addresses the only entry of
    /// SinglePhaseModes.
    /// </summary>
    protected const int A_PhaseModeIndex = 0;
    protected const int B_PhaseModeIndex = 1;
    protected const int C_PhaseModeIndex = 2;
    protected const int ABC_PhaseModeIndex = 3;

    /// <summary>
    /// The TapChanger message currently shown to the client, kept so automatic countdown updates
    /// and the final Done flag go out on the same object.
    /// </summary>
    private TapChangerDto? _lastTapChangerMessage;

    /// <summary>
    ///     Create a new instance of <see cref="TransformerMethodBase" />.
    /// </summary>
    /// <param name="logger">Logger to use in this method implementation</param>
    /// <param name="controller">Control interface to communicate with the client/control</param>
    protected TransformerMethodBase(ILogger logger, IMeasurementControl controller)
        : base(logger, controller)
    {
    }

    /// <summary>
    ///     Gets the <see cref="TransformerMethodInfo" /> instance of the underlying measurement info.
    ///     Shortcut for <see cref="MeasurementInfo.TestObjectMethodInfo" /> with correct type cast.
    /// </summary>
    public TransformerMethodInfo TransformerMethodInfo => (TransformerMethodInfo)MeasurementInfo.TestObjectMethodInfo;

    /// <summary>
    ///     Shortcut for the transformer model in the current <see cref="MeasurementInfo" />.
    /// </summary>
    public TransformerModel Transformer => TransformerMethodInfo.Transformer;

    /// <inheritdoc />
    public override string[] GetAvailableModes()
    {
        // Single-phase transformers get only "A"; all others get the four entries of
        // AllPhaseModes.
        return TransformerMethodInfo.IsSinglePhase ? SinglePhaseModes : AllPhaseModes;
    }

    /// <inheritdoc />
    public override int GetDefaultModeIndex()
    {
        // Index 0 selects "A" in SinglePhaseModes, and index 3 selects "ABC" in AllPhaseModes, so
        // three-phase transformers default to measuring all legs at once.
        return TransformerMethodInfo.IsSinglePhase ? A_PhaseModeIndex : ABC_PhaseModeIndex;
    }

    /// <inheritdoc />
    public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState,
        DeviceControlDev device)
    {
        base.Initialize(measurementInfo, testObjectState, device);

        // Runs after base initialization so both side controllers start at the selected tap
        // positions before any tap change is handled.
        TransformerMethodInfo.HSideTapController.ActualTapIndex = HSideSelectedTapIndex;
        TransformerMethodInfo.XSideTapController.ActualTapIndex = XSideSelectedTapIndex;
        TransformerExtensions.ActivateNamingScheme(Transformer);
    }

    /// <inheritdoc />
    public override void ChangeTapPositions(int? hSideTapIndex, int? xSideTapIndex)
    {
        // A null index leaves that side untouched, so callers can move only one side.
        if (hSideTapIndex != null)
        {
            var index = (int)hSideTapIndex!;
            // Valid indices run from 0 to tap count minus 1; with 17 taps, 17 throws before any
            // state is changed for this side.
            if (index < 0 || index >= TransformerMethodInfo.HSideTapCount)
            {
                throw new ArgumentOutOfRangeException(nameof(hSideTapIndex), hSideTapIndex,
                    "Tap position is out of range.");
            }

            TransformerMethodInfo.HSideTapController.ActualTapIndex = index;
            // The controller and the persisted test object state are kept in step for the winding
            // that the side maps to.
            TestObjectState.UpdateTapPosition(TransformerMethodInfo.HSideWindingIndex, index);
        }

        if (xSideTapIndex != null)
        {
            var index = (int)xSideTapIndex!;
            if (index < 0 || index >= TransformerMethodInfo.XSideTapCount)
            {
                throw new ArgumentOutOfRangeException(nameof(xSideTapIndex), xSideTapIndex,
                    "Tap position is out of range.");
            }

            TransformerMethodInfo.XSideTapController.ActualTapIndex = index;
            TestObjectState.UpdateTapPosition(TransformerMethodInfo.XSideWindingIndex, index);
        }

        // The state is sent even when both arguments are null.
        SendActualState();
    }

    /// <inheritdoc />
    public override void ChangeTapPosition(int windingIndex, int tapIndex)
    {
        // With three windings, index 3 or any negative value throws.
        if (windingIndex < 0 || windingIndex >= TransformerMethodInfo.Transformer.WindingCount())
        {
            throw new ArgumentOutOfRangeException(nameof(windingIndex), windingIndex, "Winding index is out of range.");
        }

        // The H and X windings go through ChangeTapPositions so their tap index is validated and
        // the client is updated.
        if (windingIndex == TransformerMethodInfo.HSideWindingIndex)
        {
            ChangeTapPositions(tapIndex, null);
        }
        else if (windingIndex == TransformerMethodInfo.XSideWindingIndex)
        {
            ChangeTapPositions(null, tapIndex);
        }
        else
        {
            // Any other winding only has its state updated, with no tap range check and no state
            // message.
            TestObjectState.UpdateTapPosition(windingIndex, tapIndex);
        }
    }

    /// <inheritdoc />
    public override void TapIsAutomaticChanging(int actualTapIndex, int nextTapIndex, int remainingSeconds)
    {
        if (TapController is null)
        {
            return;
        }

        // The first countdown notice creates the message, and later calls only refresh the
        // remaining seconds. If a manual query message is still pending, that message is reused
        // with IsAutomatic switched on.
        _lastTapChangerMessage ??= TapController.CreateTapChangerMessage(actualTapIndex, nextTapIndex);
        _lastTapChangerMessage.IsAutomatic = true;
        _lastTapChangerMessage.RemainingSeconds = remainingSeconds;
        SendHubMessage("TapChanger", _lastTapChangerMessage);
    }

    /// <inheritdoc />
    public override void TapQueryForManualChange(int actualTapIndex, int nextTapIndex, bool needConfirmation = true)
    {
        if (TapController is null)
        {
            return;
        }

        // A manual query always starts a new message and replaces any pending one.
        _lastTapChangerMessage = TapController.CreateTapChangerMessage(actualTapIndex, nextTapIndex);
        _lastTapChangerMessage.IsAutomatic = false;
        _lastTapChangerMessage.NeedConfirmation = needConfirmation;
        SendHubMessage("TapChanger", _lastTapChangerMessage);
    }

    /// <inheritdoc />
    public override void TapHasChanged(int actualTapIndex)
    {
        if (TapController is null)
        {
            return;
        }

        // The Done message goes out before the new positions are applied. The current indices of
        // both side controllers are then passed to ChangeTapPositions, which range-checks them,
        // stores them and sends the state.
        TapController.ActualTapIndex = actualTapIndex;
        SendTapChangerDoneMessage();
        ChangeTapPositions(TransformerMethodInfo.HSideTapController.ActualTapIndex,
            TransformerMethodInfo.XSideTapController.ActualTapIndex);
    }

    private void SendTapChangerDoneMessage()
    {
        if (TapController is null)
        {
            return;
        }

        // With no pending query or countdown there is nothing to confirm, so no Done message is
        // sent.
        if (_lastTapChangerMessage is null)
        {
            return;
        }

        _lastTapChangerMessage.Done = true;
        SendHubMessage("TapChanger", _lastTapChangerMessage);
        // Cleared so the next notification builds a fresh message instead of reusing one already
        // marked Done.
        _lastTapChangerMessage = null;
    }

    protected TapsControlParameters ExtractTapsControlParameters(ParametersDictionary parameters)
    {
        // A missing key and a stored null both end in the "missing" exception.
        var tapsParameters = parameters.GetOrDefault<TapsControlParameters?>(TapsControlStartParameterKey, null);

        if (tapsParameters is null)
        {
            throw new ArgumentException("Taps control parameters are missing.");
        }

        // The requested mode must be one that this method offers.
        if (!GetAvailableTapModes().Contains(tapsParameters.TapMode))
        {
            throw new ArgumentException($"Tap mode not available {tapsParameters.TapMode}.", nameof(TapsControlParameters.TapMode));
        }

        return tapsParameters;
    }

    protected DeviceControlDev.TapControllerParameter CreateTapControllerParameter(
        TapsControlParameters tapsControlParameters)
    {
        if (TapController?.TapChanger is null)
        {
            throw new InvalidOperationException("Tap changer is not available.");
        }

        var actualTap = TapController.ActualTapIndex;
        var tapCount = TapController.TapsCount;
        // Automatic relative tap control is used only when the user asks for it and the tap
        // changer supports automatic changes; otherwise control falls back to the GUI.
        var automatic = tapsControlParameters.ChangeAutomatically
                        && TapController.TapChanger.IsAutomatic;
        // Only the optimized "ABC,CBA,ABC,..." mode lets the device order the tap steps itself.
        var automaticLimits = tapsControlParameters.TapMode == TapsOptimizedMode;
        var singlePhaseChangeType = TapController.TapChanger.Type == TapChangerType.OnLoad
            ? DeviceControlDev.TapChangerType.OLTC
            : DeviceControlDev.TapChangerType.DeTC;

        // Modes that switch all phases together are always driven as OLTC. For example, a
        // de-energized changer gives DeTC in mode "A" but OLTC in mode "ABC".
        if (tapsControlParameters.TapMode is TapsOptimizedMode or AbcPhaseMode)
        {
            singlePhaseChangeType = DeviceControlDev.TapChangerType.OLTC;
        }

        return new DeviceControlDev.TapControllerParameter
        {
            ActualTap = actualTap,
            TapCount = tapCount,
            Direction = tapsControlParameters.DirectionUp
                ? DeviceControlDev.TapControllerDir.Up
                : DeviceControlDev.TapControllerDir.Dn,
            ControllerType = automatic
                ? DeviceControlDev.TapControllerType.RelTap
                : DeviceControlDev.TapControllerType.GUI,
            ChangerType = singlePhaseChangeType,
            AutoStepOrder = automaticLimits,
            Delay_s = 0,
            PulseDuration = TapController.TapChanger.PulseDuration,
            MovingTime = TapController.TapChanger.MaxTapChangeDuration,
            RecoveryTime = 5
        };
    }
}
