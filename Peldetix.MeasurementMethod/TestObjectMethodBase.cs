/*
 * Base class for a measurement method on a test object. Initialize supplies the context
 * (MeasurementInfo, TestObjectState, Device), and most members read that context, so Initialize
 * must run first. Device results arrive through ProcessResult and are split into two
 * single-consumer queues that call overridable handlers. Run-control state is sent to the hub only
 * when it has changed. Saving results and saving the inspection are each serialized by their own
 * semaphore. Start, running and stopped transitions are logged, and subclasses supply modes,
 * counts, licensing, settings and results.
 */
using System.Text.Json;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using Peldetix.Common.Async;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod;

public abstract class TestObjectMethodBase : IMeasurementMethod
{
    /// <summary>
    /// Handles non-status results one at a time in posting order; the degree of parallelism is 1.
    /// </summary>
    private readonly ActionBlock<GotResult> _resultQueue;
    /// <summary>
    /// Separate from the result queue, so a status can be handled while a result is still being
    /// processed.
    /// </summary>
    private readonly ActionBlock<GotResultStatus> _statusQueue;
    private bool _isMeasurementRunning;
    /// <summary>
    /// Copy of the run control that was last sent, used to skip sending identical run control
    /// again.
    /// </summary>
    private RunControlDto _lastRunControl;
    private bool _isDisposed;

    /// <summary>
    /// Both queues share the same options and process items one at a time. Result logging is
    /// enabled by default.
    /// </summary>
    protected TestObjectMethodBase(ILogger logger, IMeasurementControl controller)
    {
        Logger = logger;
        Controller = controller;
        DoLogResults = true;

        var options = new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 };
        _resultQueue = new ActionBlock<GotResult>(ProcessMeasurementResultAsync, options);
        _statusQueue = new ActionBlock<GotResultStatus>(ProcessStatusResultAsync, options);
    }

    /// <summary>
    /// Calls Dispose(false), which only sets the disposed flag; the queues are completed only
    /// through Dispose().
    /// </summary>
    ~TestObjectMethodBase()
    {
        Dispose(false);
    }

    protected ILogger Logger { get; }

    protected IMeasurementControl Controller { get; }

    protected string ActiveViewType { get; set; } = string.Empty;

    public MeasurementInfo MeasurementInfo { get; private set; }

    protected DeviceControlDev Device { get; private set; }

    public abstract MeasurementKind ActualMeasurementKind { get; }

    public TestObjectState TestObjectState { get; private set; }

    /// <summary>
    /// Serializes SaveResultsAsync calls; SettingsSemaphore separately serializes
    /// SaveInspectionAsync, so the two kinds of save do not wait on each other.
    /// </summary>
    public AsyncSemaphore ResultSemaphore { get; } = new(1);
    public AsyncSemaphore SettingsSemaphore { get; } = new(1);

    protected bool DoLogResults { get; set; }

    public virtual TapController TapController => null;

    /// <summary>
    /// Evaluated on every read through CheckLicense.
    /// </summary>
    public bool IsMethodEnabled => CheckLicense();

    public bool IsMeasurementRunning
    {
        get => _isMeasurementRunning;
        // Logs and calls OnMeasurementRunningChanged on every assignment, even when the value is
        // unchanged.
        set
        {
            _isMeasurementRunning = value;
            if (_isMeasurementRunning)
            {
                LogMeasurementRunning();
            }
            else
            {
                LogMeasurementStopped();
            }

            OnMeasurementRunningChanged(value);
        }
    }

    public bool IsContinuousAvailable { get; protected set; }

    /// <summary>
    /// Requires both a valid license and a visible run control.
    /// </summary>
    public bool CanStart => IsMethodEnabled && Controller.RunControl.RunVisible;

    public bool CanGoContinuous => Controller.RunControl.ContinuousVisible;

    public bool CanGoNext => Controller.RunControl.NextVisible;

    /// <summary>
    /// Valid only after Initialize; the winding index selects the entry in LastTapPositionIndices.
    /// </summary>
    public int HSideSelectedTapIndex => TestObjectState.LastTapPositionIndices[MeasurementInfo.HSideWindingIndex];

    public int XSideSelectedTapIndex => TestObjectState.LastTapPositionIndices[MeasurementInfo.XSideWindingIndex];

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs its work only once. Complete lets queued items finish but declines later posts, so
    /// ProcessResult calls after disposal are not handled.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
        if (_isDisposed)
        {
            return;
        }

        if (isDisposing)
        {
            _resultQueue?.Complete();
            _statusQueue?.Complete();
        }

        _isDisposed = true;
    }

    /// <summary>
    /// Stores the context and then sends run control; overrides should call this before they use
    /// the context.
    /// </summary>
    public virtual void Initialize(MeasurementInfo measurementInfo, TestObjectState testObjectState, DeviceControlDev device)
    {
        MeasurementInfo = measurementInfo;
        TestObjectState = testObjectState;
        Device = device;
        SendRunControl();
    }

    /// <summary>
    /// Recomputes the test count, completed count and last result time, and saves the inspection
    /// only when one of them differs from the stored value, so unchanged state causes no write.
    /// </summary>
    protected async Task CheckSettingsAsync()
    {
        // TestCount, TestsCompleted und LastTestTime
        var testCount = CalculateTestCount();
        var testsCompleted = GetCompletedTestCount();
        var lastResultTimestamp = GetLastResultTimestamp();
        if (MeasurementInfo.MeasurementMethod.TestCount != testCount ||
            MeasurementInfo.MeasurementMethod.TestsCompleted != testsCompleted ||
            MeasurementInfo.MeasurementMethod.LastTestTime != lastResultTimestamp)
        {
            MeasurementInfo.MeasurementMethod.TestCount = testCount;
            MeasurementInfo.MeasurementMethod.TestsCompleted = testsCompleted;
            MeasurementInfo.MeasurementMethod.LastTestTime = lastResultTimestamp;
            await SaveInspectionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Collects tap indices, modes, view type and subclass parameters; it needs Initialize to have
    /// run.
    /// </summary>
    public MeasurementMethodState GetActualState()
    {
        return new MeasurementMethodState
        {
            HSideSelectedTapIndex = HSideSelectedTapIndex,
            XSideSelectedTapIndex = XSideSelectedTapIndex,
            AvailableModes = GetAvailableModes(),
            DefaultModeIndex = GetDefaultModeIndex(),
            AvailableTapModes = GetAvailableTapModes(),
            ViewType = ActiveViewType,
            Parameters = GetActualStateParameters()
        };
    }

    public virtual bool GoContinuous()
    {
        return false;
    }

    public virtual bool GoNext()
    {
        return false;
    }

    /// <summary>
    /// Logs only while a measurement is running, but always tells the device to stop.
    /// </summary>
    public virtual void Stop()
    {
        if (IsMeasurementRunning)
        {
            Logger.LogInformation($"Stopping measurement {ActualMeasurementKind}.");
        }

        Device.StopMeasurement();
    }

    protected virtual void OnMeasurementRunningChanged(bool isMeasurementRunning)
    {
    }

    protected virtual Task ProcessResultAsync(GotResult measurementResult)
    {
        return Task.CompletedTask;
    }

    protected virtual void ProcessResultStatus(GotResultStatus statusResult)
    {
    }

    /// <summary>
    /// Status results go to the status queue without logging; all other results are trace-logged
    /// and queued. A post is not awaited, so processing happens later on the queue.
    /// </summary>
    public void ProcessResult(GotResult result)
    {
        if (result is GotResultStatus status)
        {
            _statusQueue.Post(status);
        }
        else
        {
            LogResultInfo($"New Result {result.GetType().Name}. Time={result.Time}. RelTime_ms={result.RelTime_ms}.");
            _resultQueue.Post(result);
        }
    }

    /// <summary>
    /// Exceptions are logged and swallowed because a faulted ActionBlock stops processing all later
    /// results.
    /// </summary>
    private async Task ProcessMeasurementResultAsync(GotResult result)
    {
        try
        {
            await ProcessResultAsync(result).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Unable to process measurement result: {result}");
        }
    }

    /// <summary>
    /// Wraps the synchronous status handler with the same catch-and-log rule as results.
    /// </summary>
    private Task ProcessStatusResultAsync(GotResultStatus status)
    {
        try
        {
            ProcessResultStatus(status);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Unable to process status result: {status}");
        }

        return Task.CompletedTask;
    }

    protected abstract ParametersDictionary GetActualStateParameters();

    public void SendHubMessage(string type, object message)
    {
        Controller.SendHubMessage(type, message);
    }

    public void SendActualState()
    {
        SendHubMessage("MethodState", GetActualState());
    }

    /// <summary>
    /// OnUpdatedRunControl changes Controller.RunControl in place, so the stored value must be a
    /// separate copy. Without it the stored value would be the same object, always compare equal,
    /// and nothing would be sent.
    /// </summary>
    public void SendRunControl()
    {
        if (_lastRunControl == Controller.RunControl)
        {
            return;
        }
        _lastRunControl = Controller.RunControl with { };
        SendHubMessage("RunControl", _lastRunControl);
    }

    public abstract string[] GetAvailableModes();

    public abstract int GetDefaultModeIndex();

    /// <summary>
    /// By default there are no tap modes.
    /// </summary>
    public virtual string[] GetAvailableTapModes()
    {
        return [];
    }

    public abstract void ChangeTapPositions(int? hSideTapIndex, int? xSideTapIndex);

    public abstract void ChangeTapPosition(int windingIndex, int tapIndex);

    public virtual void TapIsAutomaticChanging(int actualTapIndex, int nextTapIndex, int remainingSeconds)
    {
    }

    public virtual void TapQueryForManualChange(int actualTapIndex, int nextTapIndex, bool needConfirmation = true)
    {
    }

    public virtual void TapHasChanged(int actualTapIndex)
    {
    }

    /// <summary>
    /// Startet eine neue Messung.
    /// </summary>
    /// <param name="startParameters">Einstellungen für die Messung.</param>
    /// <returns>True wenn erfolgreich gestartet; ansonsten False.</returns>
    public abstract Task<bool> StartAsync(StartMeasurementParameters startParameters);

    /// <summary>
    /// Matches only when test object, inspection, test plan index and method index are all equal.
    /// </summary>
    public bool IsSameMethod(SelectedMeasurement selectedMeasurement)
    {
        return selectedMeasurement.TestObjectId == MeasurementInfo.TestObject.Id &&
               selectedMeasurement.InspectionId == MeasurementInfo.Inspection.Id &&
               selectedMeasurement.TestPlanIndex == MeasurementInfo.TestPlanIndex &&
               selectedMeasurement.MeasurementMethodIndex == MeasurementInfo.MeasurementMethodIndex;
    }

    public virtual Task OnLeaveMethodAsync()
    {
        return Task.CompletedTask;
    }

    public virtual bool UpdateView(MeasurementViewUpdate viewUpdate)
    {
        return true;
    }

    public virtual void UpdateViewParameters(ParametersDictionary parameters)
    {
    }

    /// <summary>
    /// Runs without being awaited; the label and logger are passed along with the work.
    /// </summary>
    protected void UpdateRecentInfo()
    {
        AsyncHelpers.FireAndForget("update recent info", Logger, UpdateRecentInfoAsync);
    }

    /// <summary>
    /// Updates ModifiedAt on the test object, then saves the test object and the recent-measurement
    /// entry concurrently and completes when both finish.
    /// </summary>
    private Task UpdateRecentInfoAsync()
    {
        var now = DateTimeOffset.Now;
        MeasurementInfo.TestObject.ModifiedAt = now;
        var recentMeasurement = new RecentMeasurement
        {
            LastMeasurementTime = now,
            TestObject = MeasurementInfo.TestObject,
            Inspection = MeasurementInfo.Inspection,
            TestPlanIndex = MeasurementInfo.TestPlanIndex,
            MeasurementMethodIndex = MeasurementInfo.MeasurementMethodIndex
        };

        var task1 = Controller.SaveDocumentAsync(MeasurementInfo.TestObject);
        var task2 = Controller.UpdateRecentMeasurementAsync(recentMeasurement);
        return Task.WhenAll(task1, task2);
    }

    /// <summary>
    /// Serializes the result only when result logging is on and trace is enabled, so no JSON is
    /// built otherwise.
    /// </summary>
    protected virtual void LogResultSent<TRes>(TRes result)
    {
        if (DoLogResults && Logger.IsEnabled(LogLevel.Trace))
        {
            var resultText = JsonSerializer.Serialize(result, ModelSerialization.DefaultJsonSerializerOptions);
            var logMessage = $"### Result sent {typeof(TRes).Name}: {resultText}";
            Logger.LogTrace(logMessage);
        }
    }

    protected virtual void LogResultSaved<TRes>(TRes result)
    {
        if (DoLogResults && Logger.IsEnabled(LogLevel.Trace))
        {
            var resultText = JsonSerializer.Serialize(result, ModelSerialization.DefaultJsonSerializerOptions);
            var logMessage = $"### Result saved {typeof(TRes).Name}: {resultText}";
            Logger.LogTrace(logMessage);
        }
    }

    /// <summary>
    /// Taking IFormattable defers the string formatting until trace logging is known to be enabled.
    /// </summary>
    protected void LogResultInfo(IFormattable logmessage)
    {
        if (DoLogResults && Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace(logmessage.ToString());
        }
    }

    /// <summary>
    /// Logs the method kind followed by the full start context as JSON.
    /// </summary>
    protected void LogMeasurementStart(StartMeasurementParameters startParameters)
    {
        Logger.LogInformation($"""
                               #### Measurement method start ({ActualMeasurementKind}) ####
                               {GetMeasurementInfo(startParameters)}

                               """);
    }

    /// <summary>
    /// Includes the subclass state through GetActualStateParameters, so the log shows the
    /// parameters in effect at start.
    /// </summary>
    private string GetMeasurementInfo(StartMeasurementParameters startParameters)
    {
        var info = new StartMeasurementInfo
        {
            MeasurementKind = ActualMeasurementKind,
            TestObject = MeasurementInfo.TestObject,
            InspectionId = MeasurementInfo.Inspection.Id,
            InspectionName = MeasurementInfo.Inspection.Name,
            TestPlanIndex = MeasurementInfo.TestPlanIndex,
            MeasurementMethodIndex = MeasurementInfo.MeasurementMethodIndex,
            HSideWindingIndex = MeasurementInfo.HSideWindingIndex,
            XSideWindingIndex = MeasurementInfo.XSideWindingIndex,
            MeasurementMethod = MeasurementInfo.MeasurementMethod,
            StartParameters = startParameters,
            TestObjectState = TestObjectState,
            ActiveViewType = ActiveViewType,
            ActualState = GetActualStateParameters()
        };

        return JsonSerializer.Serialize(info, ModelSerialization.DefaultJsonSerializerOptions);
    }

    protected void LogMeasurementRunning()
    {
        Logger.LogInformation($"#### Measurement method running ({ActualMeasurementKind}) ####");
    }

    protected void LogMeasurementStopped()
    {
        Logger.LogInformation($"#### Measurement method stopped ({ActualMeasurementKind}) ####");
    }

    /// <summary>
    /// Without continuous mode, the continuous and next controls are hidden. Run is visible exactly
    /// when the controller is not measuring, and stop is visible in the opposite case. Run control
    /// is then sent only if it changed.
    /// </summary>
    public virtual void OnUpdatedRunControl()
    {
        if (!IsContinuousAvailable)
        {
            Controller.RunControl.ContinuousVisible = false;
            Controller.RunControl.NextVisible = false;
        }

        Controller.RunControl.RunVisible = !Controller.IsMeasurementRunning;
        Controller.RunControl.StopVisible = !Controller.RunControl.RunVisible;

        SendRunControl();
    }

    /// <summary>
    /// One result save at a time; concurrent callers wait on ResultSemaphore.
    /// </summary>
    protected async Task SaveResultsAsync<TRes>(TRes results) where TRes : MeasurementResultBase
    {
        using (await ResultSemaphore.EnterAsync())
        {
            await Controller.UpdateAndSaveDocumentAsync(results).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Saves the inspection held in MeasurementInfo, one save at a time under SettingsSemaphore.
    /// </summary>
    public async Task SaveInspectionAsync()
    {
        using (await SettingsSemaphore.EnterAsync())
        {
            await Controller.UpdateAndSaveDocumentAsync(MeasurementInfo.Inspection).ConfigureAwait(false);
        }
    }

    protected abstract int GetCompletedTestCount();

    protected abstract int CalculateTestCount();

    protected abstract DateTimeOffset? GetLastResultTimestamp();

    protected abstract bool CheckLicense();

    public abstract Task LoadResultsAsync();

    /// <summary>
    /// The default print has no test object header, no inspection header and no graphs.
    /// </summary>
    public virtual void PrintActualView(IPrinter printer)
    {
        ResultProvider.ThermalPrint(printer, GetDefaultPrintParameters());
    }

    protected ThermalPrintParameters GetDefaultPrintParameters()
    {
        return new ThermalPrintParameters
        {
            PrintTestObjectHeader = PrintingTransformerHeader.No,
            PrintInspectionHeader = PrintingInspectionHeader.No,
            PrintGraphs = []
        };
    }

    /// <summary>
    /// Returns an unprocessed result instance.
    /// </summary>
    public abstract IResultProvider ResultProvider { get; }

    public abstract Task<bool> UpdateSettingsAsync(MeasurementSettingsUpdate settingsUpdate);

    /// <summary>
    /// The base does not handle device messages and returns false.
    /// </summary>
    public virtual bool PreProcessDeviceMessage(DCMessage.Data msg)
    {
        return false;
    }
}
