/*
 * Connects the web server to the measurement device driver. It opens the device over a serial port
 * and routes driver events (state changes, run start and end, results, messages, hardware flags)
 * into the shared state service and the hub. It forwards user commands to the single active
 * measurement method. Initialize must run before any call that needs the device, because those
 * calls throw InvalidOperationException while the driver is null. A one-slot semaphore serializes
 * creating, stopping and disposing the active method, and a dictionary keeps tap positions for
 * each test object across method switches.
 */
using System.Linq;
using System.Threading.Tasks.Dataflow;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Temperature;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.MeasurementMethod;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.Services.Measurements;
using Peldetix.WebUI.Server.Services.Tests;
using Peldetix.WebUI.Server.WebAPI.Models;
using System.Runtime.InteropServices;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Models;
using System.Text.Json.Nodes;
using System.Runtime.Loader;

namespace Peldetix.WebUI.Server.Services
{
    /// <summary>
    /// One driver instance and one ActiveMethod back all three interfaces, so device info, tap
    /// control and measurement commands always act on the same device and method.
    /// </summary>
    public class DeviceControlAdapter: IDeviceControlAdapter, IMeasurementService, IDeviceInfo
    {
        private readonly ILogger<DeviceControlAdapter> _logger;
        private readonly DeviceControlLogger _deviceControlLogger;
        private readonly IAutoDetect _autoDetect;
        private readonly IStateService _state;
        private readonly IHubController _hub;
        private readonly IMeasurementFactory _measurementFactory;
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// Stays null until DeviceControlInit assigns the driver singleton. Public methods that
        /// need the device check for null and throw InvalidOperationException.
        /// </summary>
        private DeviceControlDev? _deviceControl;
        /// <summary>
        /// Starts as Status.Init. Each driver state change replaces it under _lockStateObject, so
        /// the sub-state subscription always follows the current state.
        /// </summary>
        private StateItem _currentDeviceState;
        /// <summary>
        /// Backing field that only the driver's start and end events change, through the private
        /// setter of IsMeasurementRunning.
        /// </summary>
        private bool _isMeasurementRunning;
        /// <summary>
        /// Runs the license check; Shutdown disposes it.
        /// </summary>
        private Timer? _optionsTimer;
        private readonly object _lockStateObject = new();
        /// <summary>
        /// Set when the device asks for a manual tap change (QueryChangeTap, or GUIDoChangeTap with
        /// flow DRM). It is cleared by a stop, by a CLEAR flow, by a tap-in-position message, or
        /// after ConfirmMainTapChanged forwards the confirmation.
        /// </summary>
        private bool _waitingForTapChangeConfirmation;

        public DeviceControlAdapter(
            ILogger<DeviceControlAdapter> logger,
            DeviceControlLogger deviceControlLogger,
            IAutoDetect autoDetect,
            IStateService state,
            IHubController hub,
            IMeasurementFactory measurementFactory,
            ILicenseService licenseService)
        {
            _logger = logger;
            _deviceControlLogger = deviceControlLogger;
            _autoDetect = autoDetect;
            _state = state;
            _hub = hub;
            _measurementFactory = measurementFactory;
            _licenseService = licenseService;

            _currentDeviceState = Status.Init;

            // The flag handlers are attached to static flag objects of DeviceControlDev, so wiring
            // them does not depend on _deviceControl being set. Each factory call creates a new
            // delegate.
            DeviceControlDev.MAtosFlgs.WR_Emergency.AddEvent(EmergencyStopHandler(), true);
            DeviceControlDev.MAtosFlgs.WR_Unsafe.AddEvent(OnSafetyChanged(), true);
            DeviceControlDev.MAtosFlgs.WR_FanError.AddEvent(FanErrorHandler(), true);
            DeviceControlDev.MAtosFlgs.WR_FanNotConnected.AddEvent(FanConnectionErrorHandler(), true);
            DeviceControlDev.MAtosFlgs.WR_TC_K1.AddEvent(TapSwitchHandler(), true);
        }

        public IPrinter? Printer { get; private set; }

        /// <summary>
        /// These fallback strings are returned when the driver or its device data is absent, so
        /// callers get a value even before Initialize.
        /// </summary>
        public string Type => _deviceControl?.Device.mAtosDevice?.DeviceName ?? "????";
        public string SerialNumber => _deviceControl?.Device.Equip?.StrSN ?? "000-000";
        /// <summary>
        /// Both dates use the yyyy-MM-dd format and become empty while there is no driver.
        /// </summary>
        public string CalibrationDate => _deviceControl?.Device.CalibDate.ToString("yyyy-MM-dd") ?? string.Empty;
        public string CalibrationDueDate => _deviceControl?.Device.CalibDueDate.ToString("yyyy-MM-dd") ?? string.Empty;
        public string SystemInformation => GetSystemInfo();
        public string FirmwareVersion => GetDeviceFirmwareVersion();

       

        /// <summary>
        /// Updates the due date in three ordered steps: set the value locally, write that single
        /// field to the device, then save to EEPROM. A nonzero response from either write throws;
        /// the exception is logged and rethrown to the caller. Only the date part of the offset is
        /// kept; the time of day is dropped.
        /// </summary>
        public void UpdateCalibrationDueDate(DateTimeOffset date)
        {
            try
            {
                _deviceControl!.Device.CalibDueDate = date.Date;

                var respWrite = _deviceControl.exeWriteSysInfoSingle.GOandWAIT(500, (int)InfoTypeToCastEnToInt.HWK_CalibDueDate);
                if (respWrite != 0)
                {
                    throw new Exception("Unable to write calibration due date.");
                }

                // The save to EEPROM is a separate command and runs only after the write returned
                // 0.
                var respSave = _deviceControl.exeWriteSysInfoSingle.GOandWAIT(500, (int)InfoTypeToCastEnToInt.SaveToEEPROM);
                if (respSave != 0)
                {
                    throw new Exception("Unable to save calibration due date.");
                }

                // Reads the field back from the device after saving. The response of this read is
                // not checked.
                _deviceControl.exeReadSysInfoSingle.GOandWAIT(500, (int)InfoTypeToCastEnToInt.HWK_CalibDueDate);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to update calibration due date.");
                throw;
            }
        }

        /// <summary>
        /// A repeated value is ignored. A new value is passed to the active method unless
        /// auto-detect is running, so auto-detect runs do not toggle the method's running state.
        /// </summary>
        public bool IsMeasurementRunning
        {
            get => _isMeasurementRunning;
            private set
            {
                if (value == _isMeasurementRunning) return;

                _isMeasurementRunning = value;
                if (ActiveMethod != null && !_autoDetect.IsRunning)
                {
                    ActiveMethod.IsMeasurementRunning = value;
                }
            }
        }

        public IMeasurementMethod? ActiveMethod { get; private set; }

        /// <summary>
        /// Guards replacing, disposing and stopping ActiveMethod. It has one slot and is not
        /// reentrant, so code that holds it must not call Enter, Leave or StopRunningMeasurement.
        /// </summary>
        private readonly SemaphoreSlim _methodMutex = new(1, 1);

        /// <summary>
        /// The order matters: DeviceControlInit assigns _deviceControl, and auto-detect is then
        /// initialized with it. The license timer and the printer follow.
        /// </summary>
        public void Initialize()
        {
            _logger.LogDebug("Initialize Device Control.");
            DeviceControlInit();
            _autoDetect.Initialize(_deviceControl!);

            // TimeSpan.Zero makes the first license check run at once on a thread-pool thread; it
            // then repeats once a day.
            _optionsTimer = new Timer(CheckLicenses, null, TimeSpan.Zero, TimeSpan.FromDays(1));

            Printer = new Printer_GPT4312(VirtualPrinter.GetInstance());
            Printer.Reset();
            _logger.LogDebug("Device Control is initialized.");

        }

        private void CheckLicenses(object? state)
        {
            _licenseService.CheckLicenses();
        }

        /// <summary>
        /// Tries the default port for the OS first. On Windows an unknown device triggers a port
        /// scan; on other systems the failure is only logged. Initialization continues either way,
        /// so _deviceControl is still created. DeviceFound is set to true only when a device
        /// answered.
        /// </summary>
        private void DeviceControlInit()
        {
            StandardManager.GetInstance.Set("IEC");
            string sSPort = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "COM5" : "/dev/ttyLP0";
            _logger.LogDebug($"try to initialize device on serial port {sSPort}.");

            var deviceControlDevInit = new Device.Driver.DrabeDex.DeviceControl.DeviceControl_Dev_Init(sSPort);

            // A device type of mAtosUnkn is treated as no device on the tried port.
            if (deviceControlDevInit.mAtosDevice is mAtosUnkn)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _logger.LogDebug("Auto find device.");
                    var port = Device.Driver.DrabeDex.DeviceControl.DeviceControl_Dev_Init.AutoFindDevice();
                    if (string.IsNullOrEmpty(port))
                    {
                        _logger.LogError("No drabeDex found.");
                    }
                    else
                    {
                        deviceControlDevInit = new Device.Driver.DrabeDex.DeviceControl.DeviceControl_Dev_Init(port);
                        _state.DeviceFound = true;
                        _logger.LogInformation($"Autoselect: drabeDex found on Port {port}.");
                    }
                }
                else
                {
                    _logger.LogError($"Unable to initialize device on serial port {sSPort}.");
                }
            }
            else
            {
                _state.DeviceFound = true;
            }

            // These objects are read whether or not a device was found, and only for logging.
            var subInit = deviceControlDevInit.Device;

            var info = deviceControlDevInit.mAtosDevice;
            var equip = subInit.Equip;
            var FWMain = subInit.FWMain;
            var FWTR = subInit.FWTR;
            _logger.LogInformation($"{info.DeviceName} version: {info.DriverVersion}, serial number: {equip.StrSN}");
            _logger.LogInformation($"Main FW: {FWMain.StrVers}, TR FW: {FWTR.StrVers}");

            // Handlers are attached to the singleton before Initialize and Initialize2, so any
            // events the driver raises while starting are already routed.
            _deviceControl = DeviceControlDev.GetInstance();
            _deviceControl.EventNewSettings += BtnControlHandler();

            _deviceControl.ActState.StateChanged += OnDcStateChanged;

            _deviceControl.Notification += (_, args) => _deviceControlLogger.LogNotification(args);

            _deviceControl.MeasureStarted += (_, _) => OnDcMeasurementStarted();
            _deviceControl.MeasureEnded += (_, _) => OnDcMeasurementEnded();
            _deviceControl.GotResult += (_, result) => OnDcGotResult(result);

            _deviceControl.MsgHandler.MessageHandler += OnDcMessage;

            _deviceControl.Initialize(deviceControlDevInit);
            // An exception from the second initialization stage is logged and swallowed, so the
            // server keeps running without a connected device.
            try
            {
                /* Communication device and software communication module */
                _deviceControl.ComPortHostII = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? string.Empty : "/dev/ttyLP2";

                _deviceControl.Initialize2();
                _logger.LogInformation("Device is initialized.");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "_deviceControl.Initialize2 failed - is DeviceControl properly connected?");
            }
        }

        public TemperatureValues GetLastTemperatures()
        {
            return TemperatureReader.Instance.GetLastTemperatures();
        }

        public string GetSystemInfo()
        {
            return _deviceControl?.GetSysInfo().ToString() ?? "No system information available!";
        }

        /// <summary>
        /// Returns an empty string without a driver, a notice when the equipment type code equals
        /// -1, and otherwise the main and TR firmware as "Name: version / Name: version".
        /// </summary>
        private string GetDeviceFirmwareVersion()
        {
            static string GetFirmwareVersion(HWFW firmware)
            {
                return $"{firmware.Name}: {firmware.StrVers}";
            }

            if (_deviceControl == null) return string.Empty;
            if ((int)_deviceControl.Device.Equip.mAtosType.Code == -1)
            {
                return "No device connected";
            }
            return $"{GetFirmwareVersion(_deviceControl.Device.FWMain)} / {GetFirmwareVersion(_deviceControl.Device.FWTR)}";
        }

        /// <summary>
        /// Builds a tap up/down command from the direction flag and the timings, and queues its
        /// command string on the driver's asynchronous command queue. It is refused while a run is
        /// active. delayInSeconds defaults to 0.2.
        /// </summary>
        public void StartGoTap(bool goNextTap, double pulseTimeInSeconds, double delayInSeconds = 0.200)
        {
            if (_deviceControl == null) throw new InvalidOperationException("Device is not initialized.");

            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");

            var tapUpDnCommand = new mAtosTapUpDn("Tap", goNextTap, delayInSeconds, pulseTimeInSeconds);

            _deviceControl?.AsyncCommand.NewCmd(tapUpDnCommand.Cmd);
        }

        /// <summary>
        /// A null id is ignored without error. When the id matches the active method's test object,
        /// that method applies the change itself. Otherwise only the cached TestObjectState is
        /// updated, and a later CreateMeasurementMethod passes that state to the new method.
        /// </summary>
        public void ChangeTapPosition(string testObjectId, int windingCount, int windingIndex, int tapIndex)
        {
            if (testObjectId == null) return;
            if (_deviceControl == null) throw new InvalidOperationException("Device is not initialized.");

            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");

            if (ActiveMethod != null && testObjectId == ActiveMethod.MeasurementInfo.TestObject.Id)
            {
                ActiveMethod.ChangeTapPosition(windingIndex, tapIndex);
                return;
            }

            var testObjectState = GetTestObjectState(testObjectId, windingCount);
            testObjectState.UpdateTapPosition(windingIndex, tapIndex);
        }

        /// <summary>
        /// An empty or whitespace id yields a zero-filled array of windingCount entries (for
        /// example 2 gives [0, 0]) and creates no cache entry.
        /// </summary>
        public int[] GetCurrentTapPositions(string testObjectId, int windingCount)
        {
            if (string.IsNullOrWhiteSpace(testObjectId)) return new int[windingCount];

            var testObjectState = GetTestObjectState(testObjectId, windingCount);
            return testObjectState.LastTapPositionIndices;
        }

        /// <summary>
        /// Leaving the current method takes and releases the same semaphore. That call must
        /// therefore finish before this method acquires it to create and load the new method.
        /// </summary>
        public async Task EnterMeasurementMethodAsync(SelectedMeasurement selectedMeasurement)
        {
            if (_deviceControl == null) throw new InvalidOperationException("Device is not initialized.");
            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");

            await LeaveMeasurementMethodAsync().ConfigureAwait(false);

            await _methodMutex.WaitAsync().ConfigureAwait(false);
            try
            {
                var measurementInfo = await _measurementFactory.CreateMeasurementInfoAsync(selectedMeasurement).ConfigureAwait(false);

                ActiveMethod = CreateMeasurementMethod(measurementInfo);
                await ActiveMethod.LoadResultsAsync().ConfigureAwait(false);
            }
            finally
            {
                _methodMutex.Release();
            }
        }

        /// <summary>
        /// Stops any run and waits up to one minute for the run to end and the unsafe flag to
        /// clear. It then lets the method clean up and disposes it under the semaphore. A timeout
        /// does not raise; leaving goes ahead anyway.
        /// </summary>
        public async Task LeaveMeasurementMethodAsync()
        {
            StopRunningMeasurement("Leaving measurement method.");

            await WaitUntilMeasurementStoppedAsync().ConfigureAwait(false);

            await _methodMutex.WaitAsync().ConfigureAwait(false);
            try
            {
                if (ActiveMethod != null)
                {
                    await ActiveMethod.OnLeaveMethodAsync().ConfigureAwait(false);

                    DisposeActiveMethod();
                }
            }
            finally
            {
                _methodMutex.Release();
            }
        }

        private async Task WaitUntilMeasurementStoppedAsync()
        {
            // Polls every 100 ms until the deadline. For example, a run that ends after 350 ms is
            // seen on the check after the fourth delay.
            var endTimeOut = DateTimeOffset.Now.AddMinutes(1);
            while ((IsMeasurementRunning || _state.Flags.Unsafe) && DateTimeOffset.Now < endTimeOut)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// ActiveMethod is cleared before disposal, so driver event handlers, which read it with
        /// ?., see null instead of a disposed method.
        /// </summary>
        private void DisposeActiveMethod()
        {
            var measurementMethod = ActiveMethod;
            ActiveMethod = null;
            measurementMethod?.Dispose();
        }

        /// <summary>
        /// The checks run in order: a method is selected, no run is active, and the method is
        /// licensed (IsMethodEnabled). Only then does the method start.
        /// </summary>
        public async Task<bool> StartMeasurementAsync(StartMeasurementParameters parameters)
        {
            _logger.LogInformation("## Start clicked ##");

            if (ActiveMethod == null) throw new InvalidOperationException("No measurement method is selected.");
            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");
            if (!ActiveMethod.IsMethodEnabled) throw new InvalidOperationException("No license available for this method.");

            return await ActiveMethod.StartAsync(parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns false when no method is selected.
        /// </summary>
        public bool GoContinuous()
        {
            _logger.LogInformation("## Continuous clicked ##");

            return ActiveMethod?.GoContinuous() ?? false;
        }

        public bool GoNext()
        {
            _logger.LogInformation("## Next clicked ##");

            return ActiveMethod?.GoNext() ?? false;
        }

        /// <summary>
        /// Clears any pending tap confirmation first. With an active method, the stop goes through
        /// that method under the semaphore. The synchronous Wait blocks the caller while Enter or
        /// Leave hold the semaphore. Without a method, the driver is stopped directly, and only if
        /// a run is reported.
        /// </summary>
        public void StopRunningMeasurement(string reason)
        {
            _logger.LogInformation($"## Stop measurement ## reason: {reason}");

            _waitingForTapChangeConfirmation = false;
            if (ActiveMethod != null)
            {
                _methodMutex.Wait();
                try
                {
                    // Checked again with ?. because the method may have been disposed and cleared
                    // between the outer check and acquiring the semaphore.
                    ActiveMethod?.Stop();
                }
                finally
                {
                    _methodMutex.Release();
                }
            }
            else if (IsMeasurementRunning)
            {
                // an idle driver is not stopped: its queued Finish would clear a start that follows
                _deviceControl?.StopMeasurement();
            }
        }

        /// <summary>
        /// Settings can change only between runs. The method's own result is returned.
        /// </summary>
        public async Task<bool> UpdateMeasurementSettingsAsync(MeasurementSettingsUpdate settingsUpdate)
        {
            if (ActiveMethod == null) throw new InvalidOperationException("No measurement method is selected.");
            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");

            return await ActiveMethod.UpdateSettingsAsync(settingsUpdate).ConfigureAwait(false);
        }

        public bool UpdateMeasurementView(MeasurementViewUpdate viewUpdate)
        {
            if (ActiveMethod == null) throw new InvalidOperationException("No measurement method is selected.");

            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");

            return ActiveMethod.UpdateView(viewUpdate);
        }

        /// <summary>
        /// Unlike UpdateMeasurementView, this method has no running check, so view parameters can
        /// change during a run.
        /// </summary>
        public void UpdateMeasurementViewParameters(ParametersDictionary parameters)
        {
            if (ActiveMethod == null) throw new InvalidOperationException("No measurement method is selected.");

            ActiveMethod.UpdateViewParameters(parameters);
        }

        /// <summary>
        /// The nullable indices are passed on unchanged; the method decides how to treat a side
        /// that is null.
        /// </summary>
        public void ChangeTapPositions(int? hSideTapIndex, int? xSideTapIndex)
        {
            if (ActiveMethod == null) throw new InvalidOperationException("No measurement method is selected.");

            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");

            ActiveMethod.ChangeTapPositions(hSideTapIndex, xSideTapIndex);
        }

        /// <summary>
        /// Forwards a confirmation to the static TapController only while a manual change is
        /// pending. The flag is cleared afterwards, so repeated confirmations are ignored.
        /// TapSwitchHandler also calls this method when the physical switch is pressed.
        /// </summary>
        public void ConfirmMainTapChanged() 
        {
            if (_waitingForTapChangeConfirmation)
            {
                DeviceControlDev.TapController.TapInPosition(true);
                _waitingForTapChangeConfirmation = false;
            }
        }

        /// <summary>
        /// Sends the complete ResultViewList to the master first. Each view that has a Generate
        /// delegate is then produced and sent on its own. Cancellation is checked between the
        /// stages.
        /// </summary>
        public async Task GetResultViewsAsync(SelectedMeasurement selectedMeasurement, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // ... because there is no well-known communication between AppInspection and AppMeasurement.
            var resultProvider = await GetResultProviderAsync(selectedMeasurement).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            var resultViews = resultProvider.GetResults();

            cancellationToken.ThrowIfCancellationRequested();
            await _hub.SendToMasterAsync("ResultViewList", resultViews).ConfigureAwait(false);

            await GenerateResultViewsAsync(cancellationToken, resultViews);
        }

        /// <summary>
        /// Generation and sending are split. The generators run on this thread or on
        /// Parallel.ForEach workers, then post finished views to an ActionBlock that sends them.
        /// The first view is generated alone; the rest follow after 500 ms with up to three
        /// workers. For example, 5 views give 1 sequential and 4 parallel.
        /// </summary>
        private async Task GenerateResultViewsAsync(CancellationToken cancellationToken, ResultViews resultViews)
        {
            var viewsToGenerate = resultViews.Views.Where(x => x.Generate != null).ToList();
            if (viewsToGenerate.Count == 0)
            {
                return;
            }

            // Up to three views are sent to the hub at once. The token also cancels the block,
            // which then stops sending queued views.
            ExecutionDataflowBlockOptions actionBlockOptions = new() { CancellationToken = cancellationToken, MaxDegreeOfParallelism = 3 };
            var actionBlock = new ActionBlock<ResultView>(async view =>
            {
                if (cancellationToken.IsCancellationRequested) { return; }

                await _hub.SendToMasterAsync("ResultView", view).ConfigureAwait(false);
            }, actionBlockOptions);
            try
            {
                // First one synchron to make sure we wait generation tables, etc.
                var firstView = viewsToGenerate[0];
                Generate(firstView, actionBlock, cancellationToken);

                // All others in parallel to improvement performance.
                if (viewsToGenerate.Count > 1)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // ... to create the whole 'ResultViewList' for all 'ResultView'.
                    await Task.Delay(500, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    ParallelOptions parallelOptions = new() { CancellationToken = cancellationToken, MaxDegreeOfParallelism = 3 };
                    // Parallel.ForEach is synchronous, so this async method blocks its thread
                    // until all remaining views are generated.
                    Parallel.ForEach(viewsToGenerate.Skip(1), parallelOptions, view =>
                    {
                        Generate(view, actionBlock, cancellationToken);
                    });
                }
            }
            catch (AggregateException)
            {
                // An OperationCanceledException thrown inside a generator arrives wrapped in
                // AggregateException. When the token is cancelled, it is replaced by a plain
                // OperationCanceledException; otherwise the aggregate is rethrown unchanged.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                throw;
            }
            finally
            {
                // Completing the block in finally lets it drain the views already posted; without
                // this, its Completion would never finish.
                actionBlock.Complete();
            }

            // Reached only when generation did not throw. It waits until every posted view has
            // been sent, and it ends cancelled when the token fires.
            await actionBlock.Completion.ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the view's generator synchronously and posts the view only after the generator
        /// returns without cancellation. Views from this path therefore reach the hub only after
        /// generation.
        /// </summary>
        private void Generate(ResultView view, ActionBlock<ResultView> actionBlock, CancellationToken cancelToken)
        {
            if (view.Generate == null) return;

            cancelToken.ThrowIfCancellationRequested();
            view.Generate(cancelToken);
            cancelToken.ThrowIfCancellationRequested();

            actionBlock.Post(view);
        }


        /// <summary>
        /// Takes the separator from the shared state and hands the stream to the result provider,
        /// which writes the CSV.
        /// </summary>
        public async Task GenerateCsvAsync(Stream stream, SelectedMeasurement selectedMeasurement)
        {
            // ... because there is no well-known communication between AppInspection and AppMeasurement.
            var resultProvider = await GetResultProviderAsync(selectedMeasurement);
            resultProvider.CreateCsv(stream, _state.CsvSeparator);
        }

        /// <summary>
        /// An empty selection means the active method. For example: empty with an active method
        /// returns that method's provider; empty without one throws ArgumentException; any other
        /// selection is resolved by the factory, which loads the results.
        /// </summary>
        public async Task<IResultProvider> GetResultProviderAsync(SelectedMeasurement selectedMeasurement)
        {
            if (ActiveMethod != null && (selectedMeasurement.IsEmpty || ActiveMethod.IsSameMethod(selectedMeasurement))) return ActiveMethod.ResultProvider;

            if (selectedMeasurement.IsEmpty) throw new ArgumentException("No selected measurement.", nameof(selectedMeasurement));

            return await _measurementFactory.LoadResultsAsync(selectedMeasurement, _logger).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds the new method to the chosen test plan and saves the whole inspection through the
        /// factory.
        /// </summary>
        public async Task<InspectionModel> AddMeasurementMethodAsync(AddMeasurementMethodDto newMethod)
        {
            var inspection = newMethod.Inspection;
            if (ActiveMethod != null && newMethod.Inspection.Id == ActiveMethod.MeasurementInfo.Inspection.Id)
            {
                // take already passed inspection, if measurement is running
                // to prevent exception on device control adapter results save
                // that caused by file not found exception (because the inspection
                // is not saved yet)
                inspection = ActiveMethod.MeasurementInfo.Inspection;
            }
            
            // The index is checked against the inspection actually used. For example, with 3 test
            // plans, 0 to 2 are valid and 3 or -1 throw ArgumentException.
            if (newMethod.TestPlanIndex < 0 || newMethod.TestPlanIndex >= inspection.TestPlans.Length)
                throw new ArgumentException("Invalid test plan index.");

            var testPlan = inspection.TestPlans[newMethod.TestPlanIndex];
            testPlan.Measurements.Add(newMethod.MeasurementMethod);

            await _measurementFactory.UpdateAndSaveDocumentAsync(inspection).ConfigureAwait(false);
            
            return inspection;
        }

        /// <summary>
        /// Printing needs a selected method, no active run, and the printer that Initialize
        /// creates.
        /// </summary>
        public void PrintActualView()
        {
            if (ActiveMethod == null) throw new InvalidOperationException("No measurement method is selected.");
            if (IsMeasurementRunning) throw new InvalidOperationException("Measurement is running.");
            if (Printer == null) throw new InvalidOperationException("No printer is available.");

            ActiveMethod.PrintActualView(Printer);
        }

        /// <summary>
        /// Shortcut that takes the id and winding count from the model.
        /// </summary>
        private TestObjectState GetTestObjectState(TestObjectModel testObject)
        {
            return GetTestObjectState(testObject.Id, testObject.WindingCount());
        }

        private readonly object _lockTestObjectState = new();
        /// <summary>
        /// Holds the tap state for each test object id. An entry is created on first request and
        /// kept for the adapter's lifetime. windingCount is used only when an entry is created, so
        /// a later call with a different count returns the existing state unchanged.
        /// </summary>
        private readonly Dictionary<string, TestObjectState> _testObjectStateDictionary = new();
        private TestObjectState GetTestObjectState(string testObjectId, int windingCount)
        {
            lock (_lockTestObjectState)
            {
                if (_testObjectStateDictionary.TryGetValue(testObjectId, out var testObjectState))
                {
                    return testObjectState;
                }

                var newTestObjectState = new TestObjectState(testObjectId, windingCount);
                _testObjectStateDictionary.Add(testObjectId, newTestObjectState);

                return newTestObjectState;
            }
        }

        /// <summary>
        /// Passes the cached tap state for the test object, so a new method starts from the last
        /// known tap positions.
        /// </summary>
        private IMeasurementMethod CreateMeasurementMethod(MeasurementInfo measurementInfo)
        {
            if (_deviceControl == null) throw new InvalidOperationException("Device is not initialized.");

            var lastTestObjectState = GetTestObjectState(measurementInfo.TestObject);

            return _measurementFactory.CreateMeasurementMethod(measurementInfo, lastTestObjectState, _deviceControl);
        }

        /// <summary>
        /// Stops the license timer, stops any run, and sets the driver's TaskStop flag if it is not
        /// already set. With no driver it only disposes the timer and logs.
        /// </summary>
        public void Shutdown()
        {
            _optionsTimer?.Dispose();

            if (_deviceControl != null)
            {
                _deviceControl.StopMeasurement();
                if (!_deviceControl.TaskStop)
                {
                    _deviceControl.TaskStop = true;
                }
            }

            _logger.LogInformation("Device shutdown.");

        }

        /// <summary>
        /// Every flag handler follows one pattern: it writes the shared flag and pushes the status
        /// to the hub only when the value changes. Repeated identical notifications therefore cause
        /// no hub traffic.
        /// </summary>
        private EventHandler<bool> FanConnectionErrorHandler() => (_, isFanDisconnected) =>
        {
            if (_state.Flags.FanDisconnected != isFanDisconnected)
            {
                _state.Flags.FanDisconnected = isFanDisconnected;
                _hub.SendStatus(_state.Flags);
            }
        };

        private EventHandler<bool> CurrentProbeHandler() => (_, isCurrentProbeAvailable) =>
        {
            var isClampDisconnected = !isCurrentProbeAvailable;

            if (_state.Flags.ClampDisconnected != isClampDisconnected)
            {
                _state.Flags.ClampDisconnected = isClampDisconnected;
                _hub.SendStatus(_state.Flags);
            }
        };

        /// <summary>
        /// Uses the same change-only pattern for the emergency stop flag; the sender is not used.
        /// </summary>
        private EventHandler<bool> EmergencyStopHandler() => (s, isEmergencyPressed) =>
        {
            if (_state.Flags.EmergencyStopPressed != isEmergencyPressed)
            {
                _state.Flags.EmergencyStopPressed = isEmergencyPressed;
                _hub.SendStatus(_state.Flags);
            }
        };

        private EventHandler<bool> FanErrorHandler() => (_, isFanError) =>
        {
            if (_state.Flags.FanBlocked != isFanError)
            {
                _state.Flags.FanBlocked = isFanError;
                _hub.SendStatus(_state.Flags);
            }
        };

        /// <summary>
        /// The Unsafe flag also keeps WaitUntilMeasurementStoppedAsync waiting. The active method
        /// refreshes its run controls on each change, unless auto-detect is running.
        /// </summary>
        private EventHandler<bool> OnSafetyChanged() => (_, isUnsafe) =>
        {
            if (_state.Flags.Unsafe != isUnsafe)
            {
                _state.Flags.Unsafe = isUnsafe;
                _logger.LogInformation($"# Device unsafe: {isUnsafe}");
                _hub.SendStatus(_state.Flags);

                if (ActiveMethod != null && !_autoDetect.IsRunning)
                {
                    ActiveMethod.OnUpdatedRunControl();
                }
            }
        };

        /// <summary>
        /// The confirmation runs on every pressed notification, even when the flag did not change.
        /// A press therefore confirms any pending tap change.
        /// </summary>
        private EventHandler<bool> TapSwitchHandler() => (_, isTapSwitchPressed) =>
        {
            if (_state.Flags.TapSwitchPressed != isTapSwitchPressed)
            {
                _state.Flags.TapSwitchPressed = isTapSwitchPressed;
                _hub.SendStatus(_state.Flags);
            }

            if (isTapSwitchPressed)
            {
                ConfirmMainTapChanged();
            }
        };

        /// <summary>
        /// Handles only button notifications; other settings arguments are ignored. At most one of
        /// Next, Continuous and Run becomes visible. For example, Go shows Run and hides Stop,
        /// while Next or Cont shows that button and Stop.
        /// </summary>
        private EventHandler<NewSettingsEventArgs> BtnControlHandler() => (_, e) => 
        {
            if (e is not NewSettingsButtonEventArgs newSettingsButtonEventArgs)
            {
                return;
            }

            _state.RunControl.NextVisible = newSettingsButtonEventArgs.Button == NewSettingsButtonEventArgs.Buttoncontrol.Next;
            _state.RunControl.ContinuousVisible = newSettingsButtonEventArgs.Button == NewSettingsButtonEventArgs.Buttoncontrol.Cont;
            _state.RunControl.RunVisible = newSettingsButtonEventArgs.Button == NewSettingsButtonEventArgs.Buttoncontrol.Go;
            _state.RunControl.StopVisible = !_state.RunControl.RunVisible;

            if (ActiveMethod != null && !_autoDetect.IsRunning)
            {
                ActiveMethod.OnUpdatedRunControl();
            }
        };

        /// <summary>
        /// Moves the sub-state subscription from the old state's SubGrp to the new one, holding the
        /// lock so that overlapping state changes do not interleave the unsubscribe and the
        /// subscribe. Each new state is logged.
        /// </summary>
        private void OnDcStateChanged(StateItem oldState, StateItem newState)
        {
            lock (_lockStateObject)
            {
                if (_currentDeviceState?.SubGrp != null)
                {
                    _currentDeviceState.SubGrp.StateChange -= OnDcSubStateChanged;
                }

                _currentDeviceState = newState;
                _deviceControlLogger.LogState(_currentDeviceState);

                if (_currentDeviceState?.SubGrp != null)
                {
                    _currentDeviceState.SubGrp.StateChange += OnDcSubStateChanged;
                }
            }
        }

        /// <summary>
        /// Logs the whole current state, not just the sub-state passed in.
        /// </summary>
        private void OnDcSubStateChanged(StateItem oldState, StateItem newState)
        {
            _deviceControlLogger.LogState(_currentDeviceState);
        }

        /// <summary>
        /// Fan results are handled only here. TempIntPS above 115.0 sets OverTemperature (115.0
        /// gives false, 115.1 gives true), and these results never reach auto-detect or the method.
        /// Other results go to auto-detect first, and only results it does not claim reach the
        /// active method.
        /// </summary>
        private void OnDcGotResult(GotResult result)
        {
            if (result is GotResultFan gotResultFan)
            {
                var isOverTemperature = gotResultFan.TempIntPS > 115.0;
                if (_state.Flags.OverTemperature != isOverTemperature)
                {
                    _state.Flags.OverTemperature = isOverTemperature;
                    _hub.SendStatus(_state.Flags);
                }
                return;
            }

            if (_autoDetect.PreProcessResult(result)) return;

            ActiveMethod?.ProcessResult(result);
        }

        /// <summary>
        /// The driver's start event sets the running flag to true and then publishes it.
        /// </summary>
        private void OnDcMeasurementStarted()
        {
            _logger.LogDebug($"Measurement started: {_deviceControl!.ActState}");

            IsMeasurementRunning = true;
            UpdateMeasurementRunning();
        }

        /// <summary>
        /// The driver's end event clears the running flag and then publishes it.
        /// </summary>
        private void OnDcMeasurementEnded()
        {
            _logger.LogDebug($"Measurement ended: {_deviceControl!.ActState}");

            IsMeasurementRunning = false;
            UpdateMeasurementRunning();
        }

        /// <summary>
        /// Does nothing when the shared flag already matches. Otherwise it publishes the flag and
        /// notifies auto-detect while it runs, or else the active method's run controls.
        /// </summary>
        private void UpdateMeasurementRunning()
        {
            if (_state.Flags.MeasurementRunning != IsMeasurementRunning)
            {
                _state.Flags.MeasurementRunning = IsMeasurementRunning;
                _hub.SendStatus(_state.Flags);

                if (_autoDetect.IsRunning)
                {
                    _autoDetect.OnMeasurementRunning(IsMeasurementRunning);
                }
                else
                {
                    ActiveMethod?.OnUpdatedRunControl();
                }
            }
        }

        /// <summary>
        /// Every message is logged. The GUI receives only messages that no handler consumed and
        /// whose ShowGUI is set.
        /// </summary>
        private void OnDcMessage(DCMessage.Data msg)
        {
            _deviceControlLogger.LogMessage(msg);

            var messageProcessed = PreProcessMessage(msg);
            if (messageProcessed) return;

            if (msg.DeviceMessage.ShowGUI)
            {
                _hub.SendDeviceMessage(msg);
            }
        }

        /// <summary>
        /// Returns true when a message was consumed. Auto-detect is asked first, then the active
        /// method, then the adapter's own tap handling. Messages are matched by reference to
        /// MAtosMessage instances, and their payloads are object arrays read by position.
        /// </summary>
        private bool PreProcessMessage(DCMessage.Data msg)
        {
            // MessageId is used by GUI to close message box
            if (_autoDetect.PreProcessMessage(msg)) return true;

            // MessageId is used by GUI to close message box
            if (ActiveMethod?.PreProcessDeviceMessage(msg) ?? false) return true;

            // Currently no interaction between GUI and device control - except question and error handling
            bool result = false;
            if (msg.Kat == DCMessage.eMessageCat.Question)
            {
                if (ReferenceEquals(msg.DeviceMessage, MAtosMessage.DataTapMoving))    // In Kategorie Question, weil neue Nachricht im alten Stile ist
                {
                    // ObjectType: int[] { _actualTapIndex, _nextTapIndex, remainingSeconds}
                    var actualTapIndex = (int)((object[])msg.Obj!)[0];
                    var nextTapIndex = (int)((object[])msg.Obj!)[1];
                    var remainingSeconds = (int)((object[])msg.Obj!)[2];
                    _logger.LogDebug($"## Tap IsAutomaticChanging: actualTapIndex={actualTapIndex}, nextTapIndex={nextTapIndex}, remainingSeconds={remainingSeconds}");

                    ActiveMethod?.TapIsAutomaticChanging(actualTapIndex, nextTapIndex, remainingSeconds);
                    result = true;
                }
                else if (ReferenceEquals(msg.DeviceMessage, MAtosMessage.DataTapInPosition))    // In Kategorie Question, weil neue Nachricht im alten Stile ist
                {
                    // ObjectType: int[] { _actualTapIndex }
                    if ((object[]?)msg.Obj == null || ((object[])msg.Obj)[0] == null)
                    {
                        // A missing payload or a missing first element still counts as handled, so
                        // the message is neither acted on nor shown.
                        return true;
                    }

                    var actualTapIndex = (int)((object[])msg.Obj)[0];
                    // The tap is reported in position, so a confirmation is no longer pending.
                    _waitingForTapChangeConfirmation = false;
                    _logger.LogDebug($"## Tap in position: actualTapIndex={actualTapIndex}");
                    // The driver's tap changer, when present, is updated before the active method
                    // is told.
                    if (_deviceControl?.TapChanger != null)
                    {
                        _deviceControl.TapChanger.TapActive = actualTapIndex;
                    }
                    ActiveMethod?.TapHasChanged(actualTapIndex);
                    result = true;
                }
                else if (ReferenceEquals(msg.DeviceMessage, MAtosMessage.GUIDoChangeTap))
                {
                    // The payload holds five positional entries: current index, next index, flow
                    // name, remaining recovery time and manual change source.
                    var actualTapIndex = (int)((object[])msg.Obj!)[0];
                    var nextTapIndex = (int)((object[])msg.Obj!)[1];
                    var tapChangeFlow = ((object[])msg.Obj!)[2].ToString();         // class GUIDoChangeTap: { REL | PAU | DRM | RECOVERY | CLEAR }
                    var remainingRecoveryTime = (int)((object[])msg.Obj!)[3];
                    var manualChangeSource = (string)((object[])msg.Obj!)[4];

                    // Flow names other than RECOVERY, DRM and CLEAR reach no case, but the message
                    // still counts as handled.
                    switch (tapChangeFlow)
                    {
                        case "RECOVERY":
                            // Countdown Recovery Time of DRM Automatic
                            _logger.LogDebug($"## Tap RecoveryTime (DRM): actualTapIndex={actualTapIndex}, nextTapIndex={nextTapIndex}, remainingRecoveryTime={remainingRecoveryTime}");
                            break;
                        case "DRM":
                            // Manual change request (DRM mode) - e.g. trigger by Settings or GUI
                            _waitingForTapChangeConfirmation = true;
                            // Both branches leave a confirmation pending, so ConfirmMainTapChanged
                            // or the tap switch will later forward TapInPosition.
                            if (manualChangeSource == "GUI")
                            {
                                _logger.LogDebug($"## Tap QueryForManualChange (DRM GUI): actualTapIndex={actualTapIndex}, nextTapIndex={nextTapIndex}");
                                ActiveMethod?.TapQueryForManualChange(actualTapIndex, nextTapIndex, false);
                            }
                            else
                            {
                                // Automatic changing after Recovery Time expires (DRM mode) - Dialog from Calibration window
                                _logger.LogDebug($"## Tap IsAutomaticChanging (DRM REL): actualTapIndex={actualTapIndex}, nextTapIndex={nextTapIndex}");
                                ActiveMethod?.TapIsAutomaticChanging(actualTapIndex, nextTapIndex, 0);
                            }
                            break;
                        case "CLEAR":
                            // Tab change request in Tap Control Window (without workflow) or refresh in Tap Control Window
                            _waitingForTapChangeConfirmation = false;
                            _logger.LogDebug($"## Tap in position (CLEAR): actualTapIndex={actualTapIndex}");
                            ActiveMethod?.TapHasChanged(actualTapIndex);
                            break;
                    }

                    result = true;
                }
            }
            else if (msg.Kat == DCMessage.eMessageCat.Information)
            {
                // The only information message handled here. It marks a confirmation pending and
                // passes true as the third argument, whereas the DRM GUI path passes false.
                if (ReferenceEquals(msg.DeviceMessage, MAtosMessage.QueryChangeTap))
                {
                    var actualTapIndex = (int)((object[])msg.Obj!)[0];
                    var nextTapIndex = (int)((object[])msg.Obj!)[1];

                    _waitingForTapChangeConfirmation = true;
                    _logger.LogDebug($"## Tap QueryForManualChange: actualTapIndex={actualTapIndex}, nextTapIndex={nextTapIndex}");
                    ActiveMethod?.TapQueryForManualChange(actualTapIndex, nextTapIndex, true);

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Queues a raw command string on the driver's asynchronous command queue, the same queue
        /// that StartGoTap uses. It needs an initialized driver.
        /// </summary>
        public void SendDeviceAsyncCommand(string command)
        {
            if (_deviceControl == null) throw new InvalidOperationException("Device is not initialized.");

            _deviceControl.AsyncCommand.NewCmd(command);
        }
    }
}
