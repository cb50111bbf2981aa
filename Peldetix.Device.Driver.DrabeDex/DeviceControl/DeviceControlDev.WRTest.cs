/*
 * Runs the WR side of the device: a handler for the WR main state works through a command queue,
 * and relay self-tests run either quick measurements or polling procedures. WR_Check_MeasQuick
 * builds one measurement parameter set and applies the caller's extra commands to it. It then runs
 * one or two measurements and keeps their results through a local callback, while a message
 * handler extends a countdown. WRTest_RT works out which test points to run from an untyped
 * argument, then runs each one between forcing and restoring the unsafe mode.
 * InitMainStateActionsWR attaches delegates to state items. The WR handler peeks at the queue head
 * and calls Next only once that step is finished, so any command it does not advance is seen again
 * on the next pass. WRSyncTime acts on a WRTimeOffset found as the parameter of the queue head.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        /// <summary>
        /// Builds the default setup before any command is applied: automatic diode and DU, medium
        /// compensation on both supplies, a high test voltage of ten times the Utest member, and a
        /// low test voltage of 8.0. It then runs the WR measurement and returns results keyed
        /// "R1"/"R1Stat" and, after a clean, "R2"/"R2Stat".
        /// </summary>
        private Dictionary<string, GotResult> WR_Check_MeasQuick(mAtosMeasMode HLMode, double Itest, string RelH,
            string RelX, mATOSCommand RelClean, ICollection<mATOSCommand> cmds)
        {
            // ReSharper disable ImplicitlyCapturedClosure
            var results = new Dictionary<string, GotResult>();
            // Copies the given commands into a list; a null collection makes this constructor
            // throw before anything runs.
            var cmdList = new List<mATOSCommand>(cmds);
            int Timer = 0;
            // 20 is the countdown length for quick measurements; a WRMeasureCont command raises it
            // to 60.
            int TimerEnd = 20;

            WRMeasureTime MeasTime = new WRMeasureCont("Quick", 0);

            bool DoClean = RelClean != null;

            InitRoundTime(0);
            WRMeasureParameter WRMeasParam = new WRMeasureParameter
            {
                MeasMode = HLMode,
                MeasureTime = MeasTime,
                PSH = new WRPS_H
                {
                    Diode = WRPSDiode.PSH_Diode_Auto,
                    DU = WRPSDU.PSH_DU_Auto,
                    Comp = WRPSComp.PSH_Comp_Med
                },
                PSL = new WRPS_L
                {
                    Diode = WRPSDiode.PSL_Diode_Auto,
                    DU = WRPSDU.PSL_DU_Auto,
                    Comp = WRPSComp.PSL_Comp_Med
                },
                RelH = new WRRelaisH(RelH),
                RelX = new WRRelaisX(RelX),
                Caption = new mAtosCaption("WR"),
                GoParameter = mAtosGoParameter.Go_none,
                StabilityAssistant = WRStabilityAssistant.WRQual_NoTest,
                RelaisReverser = WRRelaisReverser.AlwaysNormal,
                UtestH = new WRPSUtest_H(false) {Utest = Utest*10.0},
                UtestL = new WRPSUtest_L {Utest = 8.0},
                TimeOffset = new WRTimeOffset(WRTimeOffset.TimeOffsetSync.WRStart, 0.0)
            };
            // I1 takes priority over I2; when neither flag is set, no test current is assigned and
            // Itest is ignored.
            if (HLMode.WR_I1valid)
                WRMeasParam.ItestH = new WRPSTestCurrent_H(Itest, false);
            else if (HLMode.WR_I2valid)
                WRMeasParam.ItestL = new WRPSTestCurrent_L(Itest, false);

            List<mATOSCommand> cmd_exec = new List<mATOSCommand>();
            // Commands are applied in list order, so a later command wins; for example, a full
            // WRPS_H after a WRPSDU for 'H' replaces that DU setting again.
            foreach (var cmd in cmdList)
            {
                switch (cmd)
                {
                    case WRPS_H psh:
                        WRMeasParam.PSH = psh;
                        break;
                    case WRPS_L psl:
                        WRMeasParam.PSL = psl;
                        break;
                    case WRPSUtest_H utesth:
                        WRMeasParam.UtestH = utesth;
                        break;
                    case WRPSUtest_L utestl:
                        WRMeasParam.UtestL = utestl;
                        break;
                    case WRPSDU du:
                        // Any PS character other than 'H' goes to the low supply.
                        if (du.PS == 'H')
                            WRMeasParam.PSH.DU = du;
                        else
                            WRMeasParam.PSL.DU = du;
                        break;
                    // The Umax commands run right away in the loop and are also collected for the
                    // batch below.
                    case WRPSDUUmaxH o:
                        o.ExecCommand();
                        break;
                    case WRPSDUUmaxL o:
                        o.ExecCommand();
                        break;
                    case WRMeasureCont measureContiuous:
                        WRMeasParam.MeasureTime = measureContiuous;
                        TimerEnd = 60;
                        break;
                    case WRPSDiode o:
                        if (o.PS == 'H')
                            WRMeasParam.PSH.Diode = o;
                        else
                            WRMeasParam.PSL.Diode = o;

                        o.ExecCommand();
                        break;
                    default:
                        // Any other command type skips the Add, so it is neither applied nor
                        // executed.
                        continue;
                }

                cmd_exec.Add(cmd);

            }

            // The collected commands run in list order, after the parameter set is complete and
            // before the first measurement.
            cmd_exec.ForEach(cmd => cmd.ExecCommand());

            TrafoWR trafo = new TrafoWR() {TrafoKZ = null, MeasParameter = WRMeasParam, WRMeasureMode = eWRMeasureMode.RelH_RelX };
            // Example: with TimerEnd 20 and no ", RH" message, Store keeps the first 20 results of
            // a run and drops the rest.
            Timer = TimerEnd;
            // When a message containing ", RH" arrives, Timer is reset to TimerEnd. Each delivered
            // result counts Timer down by one; the result that brings it to 0 is the last one kept
            // (the discharge after it is not).
            DCMessage.delMessageHandler messageHandler = delegate(DCMessage.Data msg)
            {
                if (msg.MessagePara.Contains(", RH"))
                    Timer = TimerEnd;
            };
            try
            {
                // The handler is attached before measuring so that messages sent during the run
                // reset the countdown; the finally block removes it even if the measurement
                // throws.
                MsgHandler.MessageHandler += messageHandler;
                GotResultWR result;
                // The first measurement is stored as "R1" with its status as "R1Stat"; with a
                // clean command, that command runs and a second measurement follows as "R2".
                var measNo = 1;
                // Store is called back by WRMessen_Generic for each result. Every result of one
                // run has the same key, so each kept result overwrites the previous one, and the
                // dictionary ends up holding only the last kept result of each run. ResultStatus
                // is read at the moment of storing.
                void Store(GotResultWR res)
                {
                    if (Timer <= 0) return;
                    res.CauseName = $"R{measNo}";
                    results[res.CauseName] = res;
                    if (ResultStatus != null) results[res.CauseName + "Stat"] = ResultStatus;
                    if (--Timer == 0) res.MeasFlgs.bLast = true;
                }
                WRMessen_Generic(WRMeas.WR, trafo, mAtosGoStep.Step_A, out result, Store);
                // The clean and second run are skipped if a stop was requested during the first
                // run.
                if (DoClean && !Stop)
                {
                    RelClean.ExecCommand();
                    measNo = 2;
                    // Without this reset the countdown would still be 0 from the first run, and
                    // Store would drop every result of the second run.
                    Timer = TimerEnd;
                    WRMessen_Generic(WRMeas.WR, trafo, mAtosGoStep.Step_A, out result, Store);
                }
            }
            finally
            {
                MsgHandler.MessageHandler -= messageHandler;
            }
            return results;
        }

        private void WRTest_TestOne(TestPunktWR tst)
        {
            // A null point is ignored, which also covers FindTest returning nothing in WRTest_RT.
            if (tst == null)
                return;

            // Only Rel_Clean test points supply a clean command; for all others it is null, so
            // exactly one measurement runs.
            var results = WR_Check_MeasQuick(tst.ModeHL, tst.GetItestValue, tst.RelH, tst.RelX,
                (tst as SelfTest_Rel_Clean.TestPunkt_Rel_Clean)?.CleanCmd, tst.AdditionalCommands);
            
            tst.CheckResult(results);
        }

        /// <summary>
        /// Runs a procedural test. It executes the start command and then polls the WR status every
        /// 50 ms until a message whose data contain ", RH" arrives, or one the point takes as its
        /// answer (its NewProcData returns true), or until a stop.
        /// </summary>
        private void WRTest_ProcWR(TestPunktWRProc tst)
        {
            var AnswerFound = false;
            DCMessage.delMessageHandler messageHandler = delegate(DCMessage.Data msg)
            {
                // A point with no NewProcData gives null, and null == true is false, so then only
                // the ", RH" text ends the wait.
                if (msg.MessagePara.Contains(", RH") || tst.NewProcData?.Invoke(msg.MessagePara) == true)
                    AnswerFound = true;
            };
            try
            {
                MsgHandler.MessageHandler += messageHandler;

                // Without a start command there is no polling, and the result is checked at once.
                if (tst.StartCommand != null)
                {
                    tst.StartCommand.ExecCommand();
                    // The loop ends when an answer appears or the operator stops.
                    while (!AnswerFound && !Stop)
                    {
                        GotResultWR res;
                        // The returned status is not used; the loop depends only on the message
                        // handler setting AnswerFound.
                        StatusHandler_WR_MAIN(false, out res);
                        Thread.Sleep(50);
                    }
                }

                tst.CheckResultProc();
            }
            finally
            {
                MsgHandler.MessageHandler -= messageHandler;
            }
        }

        /// <summary>
        /// Accepts an eSelfTest, a test name string, a SelfTest_WRUUChannels, a SelfTestWR or a
        /// single TestPunktWR; any other object returns without running anything. SetOptions runs
        /// first, even on those early returns.
        /// </summary>
        private void WRTest_RT(object rt)
        {
           SetOptions(OptionsTest,LogMessage);
            TestPunktWR[] tsts;
            switch (rt)
            {
                // WRTest_Start, or any self-test once every test reports IsDone, is a no-op.
                case eSelfTest st when st == eSelfTest.WRTest_Start || System.Linq.Enumerable.All(SelfTestWR.GetAllTests, s => s.IsDone):
                    return;
                case eSelfTest st:
                {
                    // First throws if no test has this SelfTest value; this happens before the
                    // try, so that error does not become ErrCalib.
                    var f = SelfTestWR.GetAllTests.First(a => a.SelfTest == st);
                    tsts = f.Table;
                    f.SendCaption();
                    break;
                }
                case string cs:
                    tsts = new[] {SelfTestWR.FindTest(cs)};
                    break;
                case SelfTest_WRUUChannels uu:
                    // Points flagged SkipTestWhenInArray are left out only when run as part of
                    // this channel set.
                    tsts = uu.Table.Where(s => !s.SkipTestWhenInArray).ToArray();
                    uu.SendCaption();
                    break;
                case SelfTestWR wr:
                    tsts = wr.Table;
                    wr.SendCaption();
                    break;
                case TestPunktWR tst:
                    tsts = new[] {tst};
                    break;
                default:
                    return;
            }            
            try
            {
                // From here on, the finally block always puts the sub-state back to WRReady,
                // powers WR off and sets the unsafe mode back to automatic. This includes an early
                // return on Stop and any exception.
                ActState.SetSubState(Status.WRTest);
                mAtosMisc.WR_Unsafe_Force.ExecCommand();
                // A procedural point passed directly runs here without the loop; it would
                // otherwise also match the TestPunktWR case above.
                if (rt is TestPunktWRProc procTest)
                {
                    WRTest_ProcWR(procTest);
                }
                else
                {
                foreach (var tst in tsts)
                {
                        // Stop is checked between test points; of a running test, only a
                        // procedural test's poll ends at a stop.
                        if (Stop)
                            return;
                    // Procedural points poll for an answer; all others run a quick measurement and
                    // check its results.
                    switch (tst)
                    {
                        case TestPunktWRProc proc:
                            WRTest_ProcWR(proc);
                                break;
                        default:
                            WRTest_TestOne(tst);
                                break;
                    }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from a test is reported only as a calibration error message; the
                // exception itself is discarded.
                SendInfo(DCMessage.ErrCalib);
            }
            finally
            {
                ActState.SetSubState(Status.WRReady);
                WRPower(WRPowerStates.Off);
                mAtosMisc.WR_Unsafe_Auto.ExecCommand();
            }
        }

        private void InitMainStateActionsWR()
        {
            // Captured by the WR and WRReady delegates: WRReady sets it on entry, WR_TapWait
            // refreshes it, and the standby timeout reads it and clears it to 0.
            int WRReadyEnteringTicks = 0;

            //MainStates.WR ist the main state of the WR Device

            Status.WR.ExecState += delegate
            {
                switch (QueCmd.Peek())
                {
                    // Idle pass: reads system info and parameters, and moves from ready to
                    // power-on when any of the four supply flags is set. An active protection
                    // sense on H or X puts the device into the protection error.
                    case MATOSCommands.eCommands.Nothing: //Nothing in the Command-Queue
                        SysInfoRw();
                        SetAllParameter();
                        if (ActState.isSubState(Status.WRReady))
                            if (MAtosFlgs.WR_PS_A.Value || MAtosFlgs.WR_PS_B.Value || MAtosFlgs.WR_PS_C.Value ||
                                MAtosFlgs.WR_PS_D.Value)
                                ActState.SetSubState(Status.WRPowerOn);

                        ActState.isSubState(Status.WRPowerOn);

                        if (MAtosFlgs.WR_ProtSenseH.Value || MAtosFlgs.WR_ProtSenseX.Value)
                            ActState.Set(Status.Error,Status.ErrProtect);

                        QueCmd.Next();
                        break;

                    case MATOSCommands.eCommands.MasterModeWR:
                        if (QueCmd.PeekPara() is WRMuxMeasureSetup masterSetup)
                        {
                            // The setup command runs again on every pass while this command stays
                            // at the head.
                            if (masterSetup.ExecCommand().IsNotOk())
                            {
                                SendInfo(DCMessage.ErrMainMode, null);
                                GotResultWR res;
                                StatusHandler_WR_MAIN(false, out res);
                                // A supply state containing "St", "Er" or "zz" abandons the whole
                                // queue: it is replaced by a single Finish command.
                                if (ResultStatus.WrPsState.Contains("St") || ResultStatus.WrPsState.Contains("Er") ||
                                    ResultStatus.WrPsState.Contains("zz"))
                                {
                                    OnMeasureStarted(EventArgs.Empty);
                                    SendInfo(MAtosMessage.ErrPSNotReady, null);
                                    QueCmd.Clear();
                                    QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                                    break;
                                }
                            }
                        }
                        // Otherwise the handler waits 100 ms per pass until the supply reports
                        // ready, and only then moves on.
                        if (MAtosFlgs.WR_PS_Ready.Value)
                            QueCmd.Next();
                        else
                            Thread.Sleep(100);
                        break;

                    case MATOSCommands.eCommands.MasterModeTR:
                        // Queue is not advanced here; the command stays at the head while the
                        // state changes to TR.
                        ActState.Set(Status.TR, Status.TRReady);
                        break;
                    case MATOSCommands.eCommands.WR_MakeCalib:
                        MakeCalibWR(QueCmd.PeekPara() as CalibWRParameter);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.Start:
                        OnMeasureStarted(EventArgs.Empty);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.WR_SyncTime:
                        WRSyncTime();
                        QueCmd.Next();
                        break;

                    case MATOSCommands.eCommands.WR_Messe:
                        // A parameter that is not a TrafoWR is passed on as null.
                        WRMessen(QueCmd.PeekPara() as TrafoWR);

                        QueCmd.Next();
                        break;

                    case MATOSCommands.eCommands.WR_SendHeaderData:
                        QueCmd.Next();
                        break;
                    
                    case MATOSCommands.eCommands.WR_ClearResult:
                        if (QueCmd.PeekPara() is TrafoWR trafo_WR)
                        {
                            // Sends one cleared result per step of the stored go-parameter.
                            var steps = trafo_WR.MeasParameter.GoParameter.AllSteps;
                            foreach (var step in steps)
                            {
                                var result = GotResultWR.GotResultWRClear(step.ToString());
                                result.MeasParameter = trafo_WR.MeasParameter;
                                OnGotResult(result);
                            }
                        }
                        QueCmd.Next();
                        break;

                    case MATOSCommands.eCommands.Wait100ms: // Wait 100ms
                        Thread.Sleep(100);
                        QueCmd.Next();
                        break;

                    case MATOSCommands.eCommands.Wait200ms: // Wait 200ms
                        Thread.Sleep(200);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.WR_TestRelais:
                        var rt = QueCmd.PeekPara();
                        // The whole self-test runs synchronously inside this handler pass.
                        WRTest_RT(rt);
                        QueCmd.Next();
                        break;

                    case MATOSCommands.eCommands.Finish:
                        // Finish clears the queue instead of calling Next, and it also clears Stop
                        // so a later run is not cut short.
                        WRPower(WRPowerStates.Off);
                        ActState.SetSubState(Status.WRReady);
                        Stop = false;
                        QueCmd.Clear();
                        OnMeasureEnded();
                        break;
                    case MATOSCommands.eCommands.NewMessageSet:
                        SendInfo(MAtosMessage.LogResultMessageNew, "");
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.NewMessageLast:
                        SendInfo(MAtosMessage.LogResultMessageLast, QueCmd.PeekPara());
                        QueCmd.Next();
                        break;

                    case MATOSCommands.eCommands.BypassComHost:
                        // Like MasterModeTR, this leaves the command at the head.
                        ActState.Set(Status.WRTest, Status.TestBypass);
                        break;
                    case MATOSCommands.eCommands.TR_HWReset:
                        DeviceControl_PSOC.PSOCReset_CPU(DeviceControl_PSOC.ATOSCPUs.TR, _Drv.SerPort.SerPort);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.WR_HWReset:
                        DeviceControl_PSOC.PSOCReset_CPU(DeviceControl_PSOC.ATOSCPUs.WR, _Drv.SerPort.SerPort);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.Inactive:
                        ActState.Set(Status.Inactive);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.WR_TapWait:
                        // The tap wait advances only once ThreadAction returns true. Each pass
                        // restarts the 60 s countdown that WRReady uses to drop to standby.
                        if (TapController.ThreadAction())
                            QueCmd.Next();
                        WRReadyEnteringTicks = Environment.TickCount;
                        break;

                    default:
                        // Any command without a case here throws, and nothing after it in this
                        // pass runs.
                        throw new NotSupportedException($"Status.WR {QueCmd.Peek()}");

                }

                // Checked after every command: a latched emergency flag raises the emergency error
                // unless that error is already set.
                if (!ActState.isErrorEmergency() && MAtosFlgs.WR_Emergency.ValueLatched)
                    ActState.Set(Status.Error, Status.ErrEmergency);
            };

            Status.WR.EnteringState += delegate (StateItem fromstate, StateItem tostate)
            {
                // Entering WR starts WRMP with power off; leaving it switches to standby and then
                // stops WRMP.
                WRMP.WRMP_Start.ExecCommand();
                WRPower(WRPowerStates.Off);
            };

            Status.WR.LeavingState += delegate (StateItem from, StateItem to)
            {
                WRPower(WRPowerStates.Standby);
                WRMP.WRMP_Stop.ExecCommand();
            };

            Status.WRReady.EnteringState += delegate (StateItem fromstate, StateItem tostate)
            {
                EventNewSettings.Invoke(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                Stop = false;
                WRReadyEnteringTicks = Environment.TickCount;
            };

            Status.WRReady.ExecState += delegate
            {
                // Example: entered at tick 1000 and now at tick 62000 gives 61000 > 60000. If the
                // supply is ready, it goes to standby once; setting the tick to 0 then blocks
                // further switches until WRReady is entered again.
                var DiffTicks = Environment.TickCount - WRReadyEnteringTicks;
                if (WRReadyEnteringTicks > 0 && DiffTicks > 60000 && MAtosFlgs.WR_PS_Ready.Value)
                {
                    WRPower(WRPowerStates.Standby);
                    WRReadyEnteringTicks = 0;
                }
            };

            Status.WRPowerOn.LeavingState += delegate(StateItem fromstate, StateItem tostate)
            {
            };

            Status.WRPowerOn.ExecState += delegate
            {
            };
            Status.WRTest.ExecState += delegate
            {

            };
        }

        private void WRSyncTime()
        {
            // Does nothing unless the parameter of the queue head is a WRTimeOffset; the queue
            // itself is advanced by the caller.
            if (QueCmd.PeekPara() is WRTimeOffset offset)
            {
                switch (offset.Sync)
                {
                    case WRTimeOffset.TimeOffsetSync.None:
                        break;
                    case WRTimeOffset.TimeOffsetSync.Measurement:
                        TimerRunning = false;
                        break;
                    case WRTimeOffset.TimeOffsetSync.WRStart:
                        TimerRunning = false;
                        // Restarts round timing at the given offset with the timer stopped, then
                        // polls the status once.
                        InitRoundTime(offset.TimeOffset_ms);
                        StatusHandler_WR_MAIN(false, out var _);
                        break;
                    case WRTimeOffset.TimeOffsetSync.RX:
                        // Unlike WRStart, RX sends the offset command to the device first and does
                        // not touch TimerRunning.
                        offset.ExecCommand();
                        InitRoundTime(offset.TimeOffset_ms);
                        StatusHandler_WR_MAIN(false, out var _);
                        break;
                    // Any enum value not listed above throws.
                    default: throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
