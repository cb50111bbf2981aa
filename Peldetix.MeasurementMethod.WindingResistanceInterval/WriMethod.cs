/*
 * Winding resistance in intervals: measures one phase of the set connection alternative and stores
 * a reading every interval (the driver's WR measurement with an interval measure time), e.g. to
 * follow the cooling of a winding.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;
using Peldetix.Service.Models;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval;

/// <summary>
/// Runs the test on the device: it checks the method kind and licence, starts the driver's WR
/// measurement for the set phase and connection, turns each driver result into a sent and possibly
/// stored reading, and saves results and inspection.
/// </summary>
internal class WriMethod : TransformerMethodBase
{
    private const MeasurementKind OwnMeasurementKind = MeasurementKind.WrInterval;
    private readonly WriResultProvider _resultProvider;
    /// <summary>
    /// One dictionary is reused for every call; GetActualStateParameters overwrites its
    /// "connection" entry and returns the same instance each time.
    /// </summary>
    private readonly ParametersDictionary _actualStateMethodParameters = new();

    public WriMethod(ILogger<WriMethod> logger, IMeasurementControl controller) : base(logger, controller)
    {
        _resultProvider = new WriResultProvider(logger);
        ActiveViewType = WriConstants.WriView;
    }

    public override MeasurementKind ActualMeasurementKind => OwnMeasurementKind;

    public override IResultProvider ResultProvider => _resultProvider;

    /// <summary>
    /// The cast holds once Initialize has checked that the method is a WriMethodModel.
    /// </summary>
    private WriMethodModel MeasurementMethod => (WriMethodModel)MeasurementInfo.MeasurementMethod;

    private WriMethodSettings Settings
    {
        get => MeasurementMethod.Settings;
        // The setter replaces the model's settings object; UpdateSettingsAsync assigns the
        // update's instance itself.
        set => MeasurementMethod.Settings = value;
    }

    public override void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
    {
        // Both the kind and the concrete model type must match, or initialization stops before
        // anything is set up.
        if (measurementInfo.MeasurementMethod.Kind != ActualMeasurementKind || measurementInfo.MeasurementMethod is not WriMethodModel)
        {
            throw new ParameterException("Wrong measurement method.");
        }

        // The provider is initialized after the base, and the state is sent last, so the
        // connection it reports comes from the initialized provider.
        base.Initialize(measurementInfo, testObjectState, device);
        _resultProvider.Initialize(measurementInfo);
        SendActualState();
    }

    /// <summary>
    /// Only the set phase can be measured.
    /// </summary>
    public override string[] GetAvailableModes() => new[] { Settings.Phase };

    /// <summary>
    /// There is only one mode, the set phase, at index 0.
    /// </summary>
    public override int GetDefaultModeIndex() => 0;

    public override async Task LoadResultsAsync()
    {
        // Results are loaded into the provider first, then sent as a view, then the settings are
        // checked against them.
        await Controller.LoadResultsAsync(_resultProvider).ConfigureAwait(false);
        CreateAndSendViewResults();
        await CheckSettingsAsync().ConfigureAwait(false);
    }

    private void CreateAndSendViewResults()
    {
        SendHubMessage("WriViewResults", _resultProvider.EnumerateViewResults().ToList());
    }

    protected override int GetCompletedTestCount() => _resultProvider.GetCompletedTestCount();

    /// <summary>
    /// The test count never drops below the readings already stored. Example: 35 stored readings
    /// with MeasurementCount lowered to 30 give 35.
    /// </summary>
    protected override int CalculateTestCount() => Math.Max(GetCompletedTestCount(), WriHelpers.CalculateTestCount(Settings));

    protected override DateTimeOffset? GetLastResultTimestamp() => _resultProvider.GetLastResultTimestamp();

    protected override bool CheckLicense() => WriHelpers.CheckLicense(Controller.GetValidOptions());

    protected override ParametersDictionary GetActualStateParameters()
    {
        // The provider resolves the name; an unknown or unlisted name reports the transformer's
        // first alternative.
        _actualStateMethodParameters["connection"] = _resultProvider.Connection.ToString();
        return _actualStateMethodParameters;
    }

    public override Task<bool> StartAsync(StartMeasurementParameters startParameters)
    {
        // The start runs synchronously; only its result is wrapped in a task.
        return Task.FromResult(Start(startParameters));
    }

    private bool Start(StartMeasurementParameters startParameters)
    {
        // Nothing is logged or reset when the test cannot start.
        if (!CanStart)
        {
            return false;
        }

        LogMeasurementStart(startParameters);

        var mode = startParameters.Mode;
        // The mode must equal the set phase. A wrong mode throws after the start has already been
        // logged.
        if (!GetAvailableModes().Contains(mode))
        {
            throw new ArgumentException($"Mode not available {mode}.", nameof(mode));
        }

        UpdateRecentInfo();

        // The connection is read before StartNewRun, which drops the previous run's readings and
        // records the taps and phase configuration of this run.
        var connection = _resultProvider.Connection;
        _resultProvider.StartNewRun(HSideSelectedTapIndex, XSideSelectedTapIndex);

        WRPSTestCurrent_H hTestCurrent = WRPSTestCurrent_H.Verify(Settings.HSideCurrent);
        WRPSTestCurrent_L xTestCurrent = WRPSTestCurrent_L.Verify(Settings.XSideCurrent);
        var measureParameter = new WRMeasureParameter
        {
            MeasMode = WriHelpers.GetMeasurementMode(connection),
            Caption = new mAtosCaption(WriHelpers.Shortname),
            MeasureTime = WriHelpers.CreateMeasureTime(Settings),
            ItestH = hTestCurrent,
            ItestL = xTestCurrent,
            GoParameter = new mAtosGoParameter(WriHelpers.Shortname, mode, true),
            StabilityAssistant = new WRStabilityAssistantNoTest(2.0),
            TempCalc = TemperatureHelpers.GetTempCalc(Settings.TemperatureSettings),
            TimeOffset = WRTimeOffset.SyncMeasurement,
            Nameplate = WindingResistanceHelpers.GetNameplate(MeasurementInfo),
            TapChanger = WindingResistanceHelpers.GetTapChanger(TransformerMethodInfo, true)
        };

        // Returns whether the device took the start; the combination codes come from the resolved
        // connection.
        return Device.StartWRMeasure(DeviceControlDev.eWRMeasureMode.Trafo_VG, measureParameter, TransformerMethodInfo.GetWrTrafoCombinationsKz(connection));
    }

    protected override async Task ProcessResultAsync(GotResult measurementResult)
    {
        // Results that are not winding resistance results are ignored.
        if (measurementResult is not GotResultWR wrResult)
        {
            return;
        }

        try
        {
            LogResultInfo($"### New Result WRI: RelTime_ms={wrResult.RelTime_ms}, Phase='{wrResult.Phase}', Flags='{wrResult.MeasFlgs}', Elapsed={wrResult.RelTime_s}");

            var tasks = new List<Task>();
            // The empty, cleared result that opens a run carries no reading.
            if (wrResult.MeasFlgs.bClear)
            {
                return;
            }

            // A shown-only reading is sent but not stored. A stored one is also appended and
            // saved, numbered 1, 2, 3 and so on in stored order.
            if (wrResult.MeasFlgs.bShow || wrResult.MeasFlgs.bStore)
            {
                var resultDto = WriHelpers.CreateResult(wrResult);
                // The last result marks the test as no longer running.
                resultDto.IsTestRunning = !wrResult.MeasFlgs.bLast;
                if (wrResult.MeasFlgs.bStore)
                {
                    resultDto.IntervalNumber = _resultProvider.ActualResult.Results.Count + 1;
                    _resultProvider.ActualResult.Results.Add(resultDto);
                    // The save is started here and awaited together with the inspection save
                    // below.
                    tasks.Add(SaveResultsAsync(_resultProvider.ActualResult));
                }

                SendHubMessage("WriResult", resultDto);
                LogResultSent(resultDto);
            }

            // After the last result the counts and last test time are written to the method model,
            // and the full view is sent again.
            if (wrResult.MeasFlgs.bLast)
            {
                tasks.Add(UpdateAndSaveInspectionAsync());
                CreateAndSendViewResults();
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Unable to process WRI results.");
        }
    }

    private Task UpdateAndSaveInspectionAsync()
    {
        // Order matters: TestCount uses the completed count, and LastTestTime is the latest
        // timestamp among the readings.
        MeasurementMethod.TestsCompleted = GetCompletedTestCount();
        MeasurementMethod.TestCount = CalculateTestCount();
        MeasurementMethod.LastTestTime = GetLastResultTimestamp();
        return SaveInspectionAsync();
    }

    public override async Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
    {
        // Both the kind and the concrete update type must match.
        if (settingsUpdate.Kind != OwnMeasurementKind || settingsUpdate is not WriSettingsUpdateDto wriSettingsUpdate)
        {
            throw new ParameterException("Wrong measurement settings.");
        }

        var areResultsUpdated = false;
        var isInspectionUpdated = false;
        if (wriSettingsUpdate.Settings != null)
        {
            // With stored readings and no delete-or-keep choice, a change of connection, phase,
            // interval or temperature settings is refused with false, so the caller can ask and
            // repeat the update. Changing only the currents or the count passes.
            if (!settingsUpdate.DeleteExistingResults.HasValue
                && GetLastResultTimestamp().HasValue
                && WriHelpers.DoesNewSettingsInvalidateResults(Settings, wriSettingsUpdate.Settings))
            {
                return false;
            }

            // Keeping the results records when the change was ignored, which makes the results
            // document due for saving.
            if (settingsUpdate.DeleteExistingResults == false)
            {
                _resultProvider.ActualResult.SettingsModificationIgnoredTime = DateTimeOffset.Now;
                areResultsUpdated = true;
            }

            // The settings object is replaced whenever one is sent, even if equal, and the
            // inspection is saved.
            Settings = wriSettingsUpdate.Settings;
            isInspectionUpdated = true;
        }

        // Deleting can be requested without new settings; it clears the readings and saves both
        // documents.
        if (settingsUpdate.DeleteExistingResults == true)
        {
            _resultProvider.ClearResults();
            areResultsUpdated = true;
            isInspectionUpdated = true;
        }

        // State and view are sent before the saves finish.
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

        // Both saves run at the same time; true is returned only after both complete.
        await Task.WhenAll(tasks).ConfigureAwait(false);
        return true;
    }
}
