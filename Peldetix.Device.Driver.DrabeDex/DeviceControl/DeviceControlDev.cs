/*
 * Controls a measuring instrument over a serial link for transformer-ratio (TR),
 * winding-resistance (WR) and test-relay runs, and holds the shared state those runs use. Public
 * entry points mostly queue commands into QueCmd or stage parameters in NewParameter rather than
 * talking to the instrument directly; SetAllParameter then drains the staged parameters in order.
 * Direct instrument traffic goes through _Drv.ExecCmd, where a response Code of 1 counts as
 * success. Results reach subscribers through a blocking queue drained on a dedicated background
 * thread, while start and end events are raised on the thread pool. One of the Initialize
 * overloads must run before Initialize2, which reopens the port and starts the measurement thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Temperature;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        /// <summary>
        /// Serial driver shared by every command in this class; it is set by either Initialize
        /// overload and must exist before Initialize2 or any power or command helper runs.
        /// </summary>
        public RYI_SerialDriver _Drv;
        private Status _ActState;
        /// <summary>
        /// Stop escalation flags: the Stop property sets _Stop on the first true, Stop2 on the
        /// second and Stop3 on the third, and clears all three on false.
        /// </summary>
        private bool _Stop;
        private bool Stop2;
        private bool Stop3;
        public SyncCommand SyncCommand;
        /// <summary>
        /// Created lazily by the first OnGotResult call, together with the thread that drains it.
        /// </summary>
        private BlockingCollection<GotResult> GotResultQueue;
        /// <summary>
        /// Executable launched by StartExtBypass; nothing is started when the file does not exist.
        /// </summary>
        private const string BYPASSEXE = @"C:\Users\devuser\dev\capoNet\capo\bin\Debug\capo.exe";
        public Process ByPassProcess;
        private TRMeasureParameter _ActualParameterTR;
        private WRMeasureParameter _ActualParameterWR;
        public mAtosNameplate Nameplate;
        public mAtosTapChanger TapChanger;
        private ErrorCounter WRErrCnt;
        private ErrorCounter TRErrCnt;
        public GotResultWR ResultWRact;
        public GotResultStatus ResultStatus;
        public GotResultFan ResultFan;
        private int TimeOffset_ms;
        private int TimeStartWR_ms;
        private int TimeStartTR_ms;
        public bool bLogSysInfo;
        private bool SendDisContinuityEvents;
        private int SkipUntilTick;
        public Thread _task;
        private static DeviceControlDev _this;
        private bool _taskStop;
        private const double Utest = 1;
        private int SendNextWarning_ms;
        private bool isPSL_HXworking;
        private bool DisableTRProtect;
        private bool dm;
        public int SkipNextResult = 0;
        private bool _NewSettingsAllowed = false;
        private bool bClrAverageRamp;
        private bool bClrOnceAverageRamp;
        private int FreqSweepCnt;
        public static bool _TimerRunning;
        private bool WR_ProtSns_H;
        private bool WR_ProtSns_X;
        private WrMeasState wrMeasState;
        private Timer CallBackTimer;
        private bool ProtectLevel2Default;
        private bool ProtectLevelAlwaysHigh;
        private DemagData demagData;
        private MeasureTR_charge TRmeasCharge;
        private RelaisSetting RelSettings = null;
        private double[] TemperaturesAtT0;

        public DeviceParameter Device { get; set; }

        public Status ActState
        {
            [DebuggerStepThrough]
            get
            {
                return _ActState;
            }

            private set
            {
                _ActState = value;
            }
        }

        /// <summary>
        /// Repeated true assignments escalate: Stop=true three times in a row leaves _Stop, Stop2
        /// and Stop3 all true, because each step checks the previous flag before setting its own.
        /// Assigning false resets the whole chain at once.
        /// </summary>
        private bool Stop
        {
            get
            {
                return _Stop;
            }
            set
            {
                if (value)
                {
                    if (Stop2)
                    {
                        Stop3 = true;
                    }
                    if (_Stop)
                    {
                        Stop2 = true;
                    }
                    _Stop = true;
                }
                else
                {
                    _Stop = false;
                    Stop2 = false;
                    Stop3 = false;
                }
            }
        }

        /// <summary>
        /// Pairs the start and end events, so a run raises MeasureStarted at most once and
        /// MeasureEnded only after a start was sent.
        /// </summary>
        private bool StartEventSent { get; set; }

        public AsyncCommand AsyncCommand { get; }

        /// <summary>
        /// Command queue filled by the public methods below; the methods here only enqueue, clear
        /// or peek it.
        /// </summary>
        private readonly MATOSCommands QueCmd = new MATOSCommands();
        public MAtosMessage Msg = new MAtosMessage();
        private object lok = new object();
        private readonly CorrValues Correction = new CorrValues();
        /// <summary>
        /// Parameters staged for the next SetAllParameter call, applied in first-in-first-out
        /// order.
        /// </summary>
        private readonly Queue<mATOSCommand> _NewParameter = new Queue<mATOSCommand>();

        /// <summary>
        /// Periodic ticks constructed with 1000, 500 and 100.
        /// </summary>
        private readonly TimerTakt Takt1s = new TimerTakt(1000);
        private readonly TimerTakt Takt500ms = new TimerTakt(500);
        private readonly TimerTakt Takt100ms = new TimerTakt(100);
        private readonly LockOutTime TRLockOut = new LockOutTime();

        // AsyncCommands
        public ExecAsync exeReadSysInfoSingle = new ExecAsync();
        public ExecAsync exeWriteSysInfoSingle = new ExecAsync();
        public ExecAsync exeReadSysInfo = new ExecAsync();
        public ExecAsync exeWriteSysInfo = new ExecAsync();
        public ExecAsync exeQuery = new ExecAsync();

        // Transformer
        private readonly TRMeasureTime ChkAutovolt = new TRMeasureCont("ChkAutoVolt", 500, 100, TRTPFilter.TP_No, 100);
        private readonly TRAvgDataGrp TR_AVG = new TRAvgDataGrp();

        // H0-X0
        private readonly TRMeasureTime ChkH0X0_mt = new TRMeasureCont("ChkImp", 100, 100, TRTPFilter.TP_No, 100);
        private readonly TRTestVoltage ChkH0X0_testvolt = new TRTestVoltage_10VProtect(2);
        private readonly TRMeasureTime ChkHX_mt = new TRMeasureTime(TRMeasureTime.eMeasMode.Cont, 100, 100, TRTPFilter.TP_No, 100);
        private readonly TRTestVoltage ChkHX_testvolt = new TRTestVoltage_10VProtect(1.4);
        private readonly TRTestVoltage ChkHXEarth_testvolt = new TRTestVoltage(35);
        public TRMeasureTime shrt = new TRMeasureSingle(100, 100, TRTPFilter.TP_No, 500);

        public mAtosGoStep go = new mAtosGoStep("_", NewSettingsButtonEventArgs.Buttoncontrol.None, NewSettingsButtonEventArgs.Buttoncontrol.None, lastph: false);

        public HiZCalib HiZCaliParameter = new HiZCalib();
        private readonly TROvercurrent TROvercurrent = new TROvercurrent();

        private readonly TRMeasureTime ChkQmQm_mt = new TRMeasureTime(TRMeasureTime.eMeasMode.Single, 3000, 2000, TRTPFilter.TP_No, 500);

        private DC_Dev_TR_Test.Testpoint[] OnePara = new DC_Dev_TR_Test.Testpoint[1];
        /// <summary>
        /// Test-relay runs turn off every current adjustment, smooth start and booster restart.
        /// </summary>
        private readonly Options OptionsTest = new Options(false) { 
            RestartWithoutBooster = false,
            AdjustCurrentAfterMeasurement = false,
            AdjustCurrentAtChargingOnce = false,
            AdjustCurrent = false,
            WR_SmoothStart = new HLbool(false, false),
            WR_TrafoH_with_ProtectHigh = false,
        };

        // Winding Resistance
        private readonly WRMeasureController WRMeasCtr = new WRMeasureController();
        /// <summary>
        /// WR runs enable smooth start on both sides, current adjustment after measurement and
        /// booster restart, plus the H-X overcurrent check.
        /// </summary>
        private readonly Options OptionsWR = new Options(false) {
            WR_SmoothStart = new HLbool(true, true),
            AdjustCurrentAtChargingOnce = false,
            AdjustCurrentAfterMeasurement = true,
            AdjustCurrent = true,
            RestartWithoutBooster = true,
            CheckOvercurrentHX = true,
            WR_TrafoH_with_ProtectHigh = true,
        };
        // Demagnetize
        private readonly Options OptionsDemag = new Options(false) {
            DemagUsePreviousRH = true,
            RestartWithoutBooster = false,
            AdjustCurrentAfterMeasurement = false,
            AdjustCurrentAtChargingOnce = false,
            AdjustCurrent = false,
            WR_TrafoH_with_ProtectHigh = false
        };

        public CurrentProbeMonitoring CurrentProbeMonitoring { get; } = new CurrentProbeMonitoring();

        #region init
        /// <summary>
        /// CheckCulture runs first, so a wrong number format makes construction throw before any
        /// other object is built. The AsyncCommand callback calls SendCommandOk and discards its
        /// bool result.
        /// </summary>
        private DeviceControlDev()
        {
            CheckCulture();
            SyncCommand = new SyncCommand(ExecSyncCmd);
            AsyncCommand = new AsyncCommand(s =>
            {
                SendCommandOk(s);
            });
            Device = new DeviceParameter();
            ActualParameterTR = new TRMeasureParameter();
            ActualParameterWR = new WRMeasureParameter();
            InitEvents();
            ActState = new Status();
            InitMainStateActions();
            InitMainStateActionsTR();
            InitMainStateActionsWR();
            InitMessenTR();
            InitMessenWR();
        }

        /// <summary>
        /// Parses "-1.25" with the current culture; where the decimal separator is not a point, the
        /// parse fails (leaving 0) or reads the point as a group separator (giving -125). Either
        /// result is more than 0.001 from -1.25 and raises the exception.
        /// </summary>
        private void CheckCulture()
        {
            double test;
            double.TryParse("-1.25", out test);
            if (Math.Abs(test - -1.25) > 0.001)
            {
                throw new InvalidOperationException("Check Regional settings (,.)");
            }
        }

        /// <summary>
        /// Opens the port only long enough to read type and version, then closes it again;
        /// Initialize2 reopens it.
        /// </summary>
        public void Initialize(string ComPort)
        {
            InitializeSerialPort(ComPort);
            ReadTypeAndVersion();
            _ = Device.Equip.mAtosType.ismAtos;
            _Drv.SerPort.Close();
        }

        /// <summary>
        /// Takes over an already prepared driver and equipment description instead of opening a
        /// port.
        /// </summary>
        public void Initialize(DeviceControl_Dev_Init _dcInit)
        {
            _Drv = _dcInit.Drv;
            Device.Equip = _dcInit.Device.Equip;
        }

        /// <summary>
        /// Opens the port if it is closed and starts the measurement thread, then starts the
        /// temperature reader on the thread pool so this call does not wait for it. Finally it
        /// triggers the asynchronous system-information read.
        /// </summary>
        public void Initialize2()
        {
            if (!_Drv.SerPort.IsOpen) _Drv.SerPort.Open();
            InitializeMeasurementThread();
            Task.Run(() =>
            {
                TemperatureReader.Instance.Start(1);
            });
            exeReadSysInfo.GO();
        }

        /// <summary>
        /// Open failures and exceptions are reported through Notification rather than thrown, and
        /// _Drv is created around the port in every case.
        /// </summary>
        private void InitializeSerialPort(string PortName)
        {
            var _SerPort = new SerialPortAsync(PortName);
            try
            {
                DeviceControl_Dev_Init.InitSerialPort(_SerPort);
                // Set before Open, so the read timeout applies from the first exchange.
                _SerPort.SerPort.ReadTimeout = 200;  // 200 ms maximum time to wait answer

                _SerPort.Open();
                if (!_SerPort.IsOpen)
                {
                    RaiseExceptionEvent(new ArgumentException("Could not open " + _SerPort.PortName));
                }
                else
                {
                    SendInfo(DCMessage.Info, "Init,Open", _SerPort.PortName);
                }
            }
            catch (Exception ex)
            {
                RaiseExceptionEvent(ex);
            }
            _Drv = new RYI_SerialDriver(_SerPort, 100);
        }
        #endregion

        public event EventHandler<NotificationEventArgs> Notification;

        private void RaiseExceptionEvent(Exception ex)
        {
            Notification?.Invoke(this, new NotificationEventArgs(ex));
        }

        /// <summary>
        /// A null message is ignored; every other message is sent with its own category and the
        /// current major state.
        /// </summary>
        public void SendInfo(DCMessage.DeviceMessage err, params object[] p)
        {
            if (err == null) return;
            Msg.SendMessage(err, err.Cat, ActState.Major, p);
        }

        public MAtosMessage MsgHandler
        {
            get { return Msg; }
        }

        public void MasterModeTR()
        {
            QueCmd.NewCmd(MATOSCommands.eCommands.MasterModeTR, WRMuxMeasureSetup.MuxTR_Idle);
        }
        /// <summary>
        /// The WR mode command is followed by a queued wait; the overload with an explicit setup
        /// queues no wait.
        /// </summary>
        public void MasterModeWR()
        {
            QueCmd.NewCmd(MATOSCommands.eCommands.MasterModeWR, WRMuxMeasureSetup.MuxWR_Idle);
            QueCmd.NewCmd(MATOSCommands.eCommands.Wait200ms);
        }
        public void MasterModeWR(WRMuxMeasureSetup setup)
        {
            QueCmd.NewCmd(MATOSCommands.eCommands.MasterModeWR, setup);
        }

        /// <summary>
        /// Keeps only the command at the head of the queue with its parameter, drops everything
        /// behind it and appends Finish; a queue of A, B, C becomes A, Finish. The tap controller
        /// and the Stop flag are touched only when the state is not inactive.
        /// </summary>
        public void StopMeasurement()
        {
            var x = QueCmd.Peek();
            var p = QueCmd.PeekPara();
            QueCmd.Clear();
            QueCmd.NewCmd(x, p);
            QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
            if (!ActState.isInactive())
            {
                TapController.Stop();
                Stop = true;
            }
        }

        /// <summary>
        /// Unlike StopMeasurement, discards the head command too and queues Inactive then Finish.
        /// </summary>
        public void ToInactiveState()
        {
            QueCmd.Clear();
            QueCmd.NewCmd(MATOSCommands.eCommands.Inactive);
            QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
        }

        /// <summary>
        /// The request is ignored while the instrument is in any ready state.
        /// </summary>
        public void StartBypassMode(SerialPort SerPort)
        {
            if (ActState.isAnyReady())
            {
                return;
            }
            QueCmd.NewCmd(MATOSCommands.eCommands.BypassComHost, SerPort);
        }

        public void SendCommmand(MATOSCommands.eCommands cmd)
        {
            QueCmd.NewCmd(cmd);
        }

        public void StopBypassMode()
        {
            StopExtBypass();
        }

        public event EventHandler MeasureEnded;

        public event EventHandler MeasureStarted;

        public event EventHandler<GotResult> GotResult;

        /// <summary>
        /// Runs the handlers on the thread pool, so the caller does not wait for subscribers. The
        /// flag is reset right away, so a second call raises nothing until a new start.
        /// </summary>
        protected virtual void OnMeasureEnded()
        {
            if (StartEventSent)
            {
                Task.Run(() =>
                {
                    MeasureEnded?.Invoke(this, EventArgs.Empty);
                });
                StartEventSent = false;
            }
        }

        /// <summary>
        /// Raises the event once per run; further calls stay silent until OnMeasureEnded clears the
        /// flag.
        /// </summary>
        protected virtual void OnMeasureStarted(EventArgs e)
        {
            if (!StartEventSent)
            {
                Task.Run(() =>
                {
                    MeasureStarted?.Invoke(this, e);
                });
                StartEventSent = true;
            }
        }

        /// <summary>
        /// Take blocks until a result arrives, so handlers run one after another on this thread in
        /// the order results were added.
        /// </summary>
        private void SendGotResultThread()
        {
            while (!GotResultQueue.IsCompleted)
            {
                var eventArg = GotResultQueue.Take();

                GotResult?.Invoke(this, eventArg);
            }
        }

        /// <summary>
        /// The first call creates the queue and a background consumer thread that does not keep the
        /// process alive; a null argument only performs that setup and queues nothing.
        /// </summary>
        public void OnGotResult(GotResult e)
        {
            if (GotResultQueue == null)
            {
                GotResultQueue = new BlockingCollection<GotResult>();
                Thread t = new Thread(SendGotResultThread)
                {
                    IsBackground = true,
                    Name = "GotResultQueue"
                };
                t.Start();
            }
            if (e != null)
            {
                GotResultQueue.Add(e);
            }
        }

        /// <summary>
        /// Lists all parameters, then the active options after " Opt:   ", replaces "OVP,ICL" with
        /// "OVP-ICL", and ends with the adjustment information.
        /// </summary>
        public StringBuilder GetSysInfo()
        {
            StringBuilder sb = new StringBuilder();
            Device.ListAllParameter(sb);
            sb.Append(" Opt:   ");
            Device.Options.ListAllActiveOptions(sb);
            sb.Replace("OVP,ICL", "OVP-ICL");
            sb.AppendLine();
            Device.AdjustmentInfo(sb);
            return sb;
        }

        /// <summary>
        /// Rewrites the per-serial-number log file. With OverwriteLastSave, copying stops at the
        /// first line starting with today's date header, so today's earlier entry and everything
        /// after it are replaced by the new one. An Operator value takes precedence over
        /// ShowUsername, and the name is empty when neither is given.
        /// </summary>
        public void AppendSysInfo(string dp, bool OverwriteLastSave = true, string Operator = null, bool ShowUsername = false)
        {
            if (!Directory.Exists(dp))
            {
                Directory.CreateDirectory(dp);
            }
            string fn = "SysInf_" + Device.Equip.StrSN + ".log";
            string fp = Path.Combine(dp, fn);
            string LastDate = ($"Date: {DateTime.Now:dd.MM.yyyy}");
            string LastTime = ($"{DateTime.Now:HH:mm}");
            List<string> lines = new List<string>();
            if (File.Exists(fp))
            {
                using (StreamReader sr = new StreamReader(fp))
                {
                    while (!sr.EndOfStream)
                    {
                        var l = sr.ReadLine();
                        if (l == null)
                        {
                            break;
                        }
                        if (OverwriteLastSave && l.StartsWith(LastDate)) break;
                        lines.Add(l);
                    }
                }
            }
            // Opened with append false: the file is rebuilt from the lines kept above plus the new
            // entry.
            using (StreamWriter sw = new StreamWriter(Path.Combine(dp, fn), false))
            {
                foreach (string line in lines)
                {
                    sw.WriteLine(line);
                }

                string username = Operator ?? (ShowUsername ? Environment.UserName + "@" + Environment.MachineName : "");
                sw.WriteLine($"{LastDate} {LastTime} {username}");
                sw.WriteLine(GetSysInfo().ToString());
                sw.WriteLine("");
                sw.WriteLine("");
            }
        }

        /// <summary>
        /// Reads and writes the static beep setting, so the value is shared by every instance.
        /// </summary>
        public bool SilentBeep
        {
            get
            {
                return mAtosBeep.SilentBeep;
            }
            set
            {
                mAtosBeep.SilentBeep = value;
            }
        }

        //_____B_y_p_a_s_s___M_o_d_u_l_e_____
        private Process StartExtBypass(src Src)
        {
            // Returns null when the executable is missing; the argument selects host or usb from
            // Src.
            if (File.Exists(BYPASSEXE))
            {
                ByPassProcess = new Process();
                ByPassProcess.StartInfo.FileName = BYPASSEXE;
                ByPassProcess.StartInfo.Arguments = "capo " + (Src == src.host ? "host" : "usb");
                ByPassProcess.Start();
                return ByPassProcess;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Runs under lok and returns at once when no bypass process exists. A running process is
        /// killed, given up to 1000 ms to exit, disposed and cleared. Exceptions from these steps
        /// are caught, so the call does not throw.
        /// </summary>
        private void StopExtBypass()
        {
            lock (lok)
            {
                if (ByPassProcess == null)
                {
                    return;
                }
                try
                {
                    Thread.Sleep(10);
                    if (!ByPassProcess.HasExited)
                    {
                        try
                        {
                            ByPassProcess.Kill();
                        }
                        catch
                        {
                        }
                    }
                    Thread.Sleep(10);
                    ByPassProcess.WaitForExit(1000);
                    ByPassProcess.Dispose();
                    ByPassProcess = null;
                }
                catch
                {
                }
            }
        }

        public static void LogMessage(string msg)
        {
            Logging.LogTextEvent?.SendCommand(msg);
        }

        /// <summary>
        /// When a transformer combination is attached, U2_U1 is scaled by its correction factor for
        /// the vector group and the first phase before Correction.UpdateValues receives the
        /// results.
        /// </summary>
        private void CalcValues(GotResultTR results)
        {
            if (results.TrafoCombiKZ != null)
            {
                results.U2_U1 *= results.TrafoCombiKZ.TrafoCombi.Korr_measTR_2_TR(results.TrafoCombiKZ.VG, results.Phase[0]);
            }
            Correction.UpdateValues(results);
        }

        #region Base

        /// <summary>
        /// Standby sends -1 and Off sends 0; response code 1 is reported as done, 7 as not allowed,
        /// any other code as an error.
        /// </summary>
        private void WRPower(WRPowerStates PwrCmd)
        {
            string command;
            switch (PwrCmd)
            {
                case WRPowerStates.Standby:
                    command = "MPSHL,-1";
                    break;
                case WRPowerStates.Off:
                    command = "MPSHL,0";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(PwrCmd), PwrCmd, null);
            }
            var respond = _Drv.ExecCmd(command);
            switch (respond.Code)
            {
                case 1:
                    SendInfo(DCMessage.Info, $"WRPower {PwrCmd}");
                    break;
                case 7:
                    SendInfo(DCMessage.Info, $"WRPower {PwrCmd} not allowed");
                    break;
                default:
                    SendInfo(DCMessage.ErrRespNotOk, "WRPower");
                    break;
            }
        }

        /// <summary>
        /// Offdelayed and Off send the same command. NoLog suppresses only the success message;
        /// errors are always reported.
        /// </summary>
        private void TRPower(TRPowerStates PwrCmd, bool NoLog = false)
        {
            string command = "";
            switch (PwrCmd)
            {
                case TRPowerStates.Standby:
                    command = "TAC,-1";
                    break;
                case TRPowerStates.Offdelayed:
                case TRPowerStates.Off:
                    command = "TAC,0";
                    break;
                case TRPowerStates.Suspend:
                    command = "TACSUS";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(PwrCmd), PwrCmd, null);
            }
            var respond = _Drv.ExecCmd(command);
            if (respond.Code == 1)
            {
                if (!NoLog)
                    SendInfo(DCMessage.Info, $"TRPower {PwrCmd}");
            }
            else
            {
                SendInfo(DCMessage.ErrRespNotOk, $"TRPower");
            }
        }

        #endregion

        #region secure useful functions
        /// <summary>
        /// Stages frequency, both gain modes, a short continuous time, the setup and the test
        /// voltage, in that order, then applies them all. The loop then polls the status for up to
        /// 1000 in TimeOut units: code 2 throws, 4 waits 20 ms, and 13 ends the loop once the ramp
        /// flag is clear. Other codes are reported but do not end the loop, and Stop ends it at any
        /// time.
        /// </summary>
        public void TRPowerOn(TRMeasureParameter mp)
        {
            bool exe = true;
            TimeOut TrPonTimeOut = new TimeOut(1000);
            NewParameter.Clear();
            // Freq
            NewParameter.Enqueue(mp.Freq);
            // Gain
            NewParameter.Enqueue(TRGainMode.Gain_N0___);
            NewParameter.Enqueue(TRGainMode.Gain_X0___);
            NewParameter.Enqueue(TRMeasureTime.ContShort);
            // Perform TR
            NewParameter.Enqueue(mp.TRMeasureSetup);
            // Set Voltage
            NewParameter.Enqueue(mp.TRTestVolt);

            // go
            SetAllParameter();
            TR_AVG.Clear();
            do
            {
                var respond = MainStatusHandlerTR(true, false, out _);
                if (Stop) break;
                switch (respond.Code)
                {
                    case 2:
                        throw new ExCept.ExcTestSetup();
                    case 4:
                        Thread.Sleep(20);
                        break;
                    case 13:
                        if (!MAtosFlgs.TR_ACSigRamp.Value)
                        {
                            exe = false;
                        }
                        break;
                    default:
                        SendInfo(DCMessage.ErrRespNotOk, "?m1", respond.Name);
                        break;
                }
            } while (exe && TrPonTimeOut.IsNotEnd);
        }

        #endregion

        /// <summary>
        /// A null argument resets Option to a new Options(true); otherwise the given values are
        /// loaded into the existing Option.
        /// </summary>
        public static void SetOptions(Options opt, Action<string> log)
        {
            if (opt == null)
            {
                Option = new Options(true);
            }
            else
            {
                Option.LoadOptions(opt, log);
            }
        }

        /// <summary>
        /// Returns false for an empty list, or when no ready state is active after sending a
        /// not-ready message. Tests are split by isTR and isWR, so a test flagged as both is
        /// started in both groups. Finish is queued after the groups and MeasureStarted is raised
        /// once.
        /// </summary>
        public bool StartTestRelais(List<SelfTestBase> selfTests)
        {
            if (selfTests.Count <= 0)
            {
                return false;
            }
            if (!ActState.isAnyReady())
            {
                SendInfo(MAtosMessage.ExcmAtosNotReady);
                return false;
            }
            object[] paraTR = selfTests.Where(x => x.isTR).Cast<object>().ToArray();
            object[] paraWR = selfTests.Where(x => x.isWR).Cast<object>().ToArray();
            if (paraTR.Length != 0)
            {
                StartTRTestRelais(paraTR);
            }
            if (paraWR.Length != 0)
            {
                StartWRTestRelais(paraWR);
            }
            QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
            OnMeasureStarted(EventArgs.Empty);
            return true;
        }

        #region Hardware
        private bool SendCommandOk(string cmd)
        {
            return SendCommandOk(cmd, null, 0);
        }

        private bool SendCommandOk(string cmd, string MessageOk)
        {
            return SendCommandOk(cmd, MessageOk, 0);
        }

        /// <summary>
        /// Code 1 counts as success, and MessageOk is sent only when it is non-empty; any other
        /// code reports the command with the response name and returns false. The shorter overloads
        /// pass null and 0.
        /// </summary>
        private bool SendCommandOk(string cmd, string MessageOk, int TimeOut)
        {
            var respond = _Drv.ExecCmd(cmd, out _, TimeOut, debugoutput: false, noremove: false);
            if (respond.Code == 1)
            {
                if (!string.IsNullOrEmpty(MessageOk))
                {
                    SendInfo(DCMessage.Info, MessageOk);
                }
                return true;
            }
            SendInfo(DCMessage.ErrRespNotOk, cmd, respond.Name);
            return false;
        }
        #endregion

        public Queue<mATOSCommand> NewParameter
        {
            [DebuggerStepThrough]
            get
            {
                return _NewParameter;
            }
        }

        public TRMeasureParameter ActualParameterTR
        {
            [DebuggerStepThrough]
            get
            {
                return _ActualParameterTR;
            }

            private set
            {
                _ActualParameterTR = value;
            }
        }

        public WRMeasureParameter ActualParameterWR
        {
            [DebuggerStepThrough]
            get
            {
                return _ActualParameterWR;
            }

            private set
            {
                _ActualParameterWR = value;
            }
        }

        public event EventHandler<NewSettingsEventArgs> EventNewSettings;

        /// <summary>
        /// Drains the queue completely and skips null entries. Each parameter is offered to the
        /// TR setter first, and to the WR setter when the TR setter does not handle it.
        /// </summary>
        private void SetAllParameter()
        {
            // FIFO order matters: in TRPowerOn, the frequency and gain are set before the setup
            // and test voltage.
            while (NewParameter.Count > 0)
            {
                var para = NewParameter.Dequeue();
                if (para != null)
                {
                    if (!SetParameterTR(para, false))
                        SetParameterWR(para);
                }
            }
        }

        /// <summary>
        /// Raises EventNewSettings synchronously on the caller's thread, unlike the start and end
        /// events.
        /// </summary>
        public void SendButton(NewSettingsButtonEventArgs.Buttoncontrol button)
        {
            EventNewSettings?.Invoke(this, new NewSettingsButtonEventArgs(button));
        }
    }
}
