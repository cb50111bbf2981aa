/*
 * Runs transformer-side (TR) test routines and the TR state's command dispatcher, and queues WR
 * calibration and relay tests. Public Start methods check the device state, switch to WR master
 * mode and push commands into QueCmd. The TR ExecState handler then takes the command at the head
 * of the queue, runs the matching measurement, test or calibration routine, and advances the
 * queue. The test routines send a command to the driver and then poll device flags every 200 ms
 * until the end-of-process flag is set, Stop is raised or a timeout passes. Their finally blocks
 * restore the TRReady substate and switch TR power off. The shared state is the Stop flag,
 * ActState, QueCmd and the MAtosFlgs flags.
 */
using System.Collections;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Temperature;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    ///     drabeDex device driver.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        #region test

        /// <summary>
        /// Logs a header line, sets the TR frequency and applies the optional gains. It then sends
        /// the test command and acts on the reply. Code 1 polls until the test ends, code 2 reports
        /// an error and other codes report a bad response. A terminator reply instead logs the
        /// returned text lines.
        /// </summary>
        private void TRParameterTest(TRTestParameter N)
        {
            // Milliseconds counted by the poll loop. hdlResult captures this variable and resets
            // it to 0 each time TR_ProcResult changes to true, so every positive result restarts
            // the 15000 ms deadline.
            var TimeOut = 0;

            // Does nothing; the end of the test is detected by polling TR_EndOfProc.Value in the
            // loop, not through this event.
            void hdlEnd(object? bf, bool val)
            {
            }

            void hdlResult(object? bt, bool val)
            {
                if (val) TimeOut = 0;
            }

            RYI_Responds answer;
            // TR_NorInvAuto takes precedence and gives "X=X=". Otherwise TR_RelInvHX selects "XX",
            // and if neither flag is set the label is "==".
            var sCabGain = MAtosFlgs.TR_NorInvAuto.Value
                ? "X=X="
                : MAtosFlgs.TR_RelInvHX.Value
                    ? "XX"
                    : "==";
            // Date and time are formatted as dd.MM.yy and HH:mm; the gain label is the last field.
            SendInfo(MAtosMessage.LogResultMessage, N.Test.Caption, Device.Equip.StrSN, DateTime.Now.ToString("dd.MM.yy"), DateTime.Now.ToString("HH:mm"), sCabGain);
            // This runs before the try, so an exception here skips both the catch and the finally
            // cleanup, and no handlers have been subscribed yet.
            SetParameterTR(N.Freq);
            try
            {
                MAtosFlgs.TR_EndOfProc.OnChangeSet += hdlEnd;
                MAtosFlgs.TR_ProcResult.OnChangeSet += hdlResult;
                ActState.SetSubState(Status.TRTest);

                // Either gain may be null, and a null gain sends no command.
                N.Test.GainN?.ExecCommand();
                N.Test.GainX?.ExecCommand();
                // strings receives the text lines of the reply and is used only on the terminator
                // path below.
                answer = _Drv.ExecCmdPara(N.Test.Cmd, out var strings, 10000);
                if (answer.IfOk())
                    switch (answer.Code)
                    {
                        case 1: // OK test was started
                            SendInfo(MAtosMessage.InfoTestWorking, N);
                            // Refreshes the TR flags once so TR_EndOfProc reflects the started
                            // test before the loop first reads it.
                            MainStatusHandlerTR(false, false, out var _);
                            Thread.Sleep(200);
                            // Each pass polls status, then checks Stop, then the timeout, then
                            // sleeps. TimeOut grows by 200 per pass, so without a result reset the
                            // check first fails at 15200, after 76 sleeps (about 15 s plus polling
                            // time).
                            while (!MAtosFlgs.TR_EndOfProc.Value)
                            {
                                MainStatusHandlerTR(false, false, out var _);
                                // Leaving on Stop still logs "End" below; Stop itself is cleared
                                // in the finally block.
                                if (Stop) break;

                                if (TimeOut > 15000)
                                {
                                    SendInfo(DCMessage.Error, N.Test.Caption); // timeout
                                    // The return skips the "End" log, but the finally block still
                                    // runs and sends the reset command.
                                    return;
                                }
                                Thread.Sleep(200);
                                TimeOut += 200;
                            }
                            // wait for finished test
                            SendInfo(MAtosMessage.LogResultMessage, N.Test.Caption, "End");
                            break;
                        case 2: // OK and EndOfTest
                            SendInfo(DCMessage.Error, N.Test.Caption); // no test executed
                            break;
                        // Code 3 and any other code are reported together as a bad response, with
                        // the whole answer attached.
                        case 3:
                        default:
                            SendInfo(DCMessage.ErrRespNotOk, answer);
                            break;
                    }
                else if (answer.IfTerminator())
                {
                    // Terminator replies are logged only when the test defines a ResultMessage;
                    // otherwise they are ignored.
                    if (!string.IsNullOrEmpty(N.Test.ResultMessage))
                    {
                        // The first entry is the ResultMessage, followed by the reply lines in
                        // order.
                        List<object> ListXXX = new List<object> { N.Test.ResultMessage };
                        foreach (var s in strings)
                        {
                            // Lines containing "EOF" are dropped, so the end marker does not
                            // appear in the log.
                            if (!s.Contains("EOF"))
                                ListXXX.Add(s ?? "");
                        }
                        SendInfo(MAtosMessage.LogResultMessageText, ListXXX.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // Any exception is reported as a calibration error and is not rethrown; the
                // finally block still runs.
                SendInfo(DCMessage.ErrCalib);
            }
            finally
            {
                // Runs on every exit from the try, including timeout, Stop and exceptions. The
                // reply is assigned to answer but never checked, and a timeout of 0 is passed.
                answer = _Drv.ExecCmdPara("tp -1", out var strings, 0); // reset test preparation mode to PSOC
                // Unsubscribing keeps the handlers, which capture this call's TimeOut, from piling
                // up on the shared flags across calls.
                MAtosFlgs.TR_EndOfProc.OnChangeSet -= hdlEnd;
                MAtosFlgs.TR_ProcResult.OnChangeSet -= hdlResult;
                ActState.SetSubState(Status.TRReady);
                TRPower(TRPowerStates.Off);
                // Clears Stop so that a stop requested during this test does not abort the next
                // queued command.
                Stop = false;
            }

        }

        /// <summary>
        /// Same polling pattern as TRParameterTest, with these differences: it uses the WR status
        /// handler and a 10000 limit, and applies no gains. It does not set the TRTest substate,
        /// sends no reset command and leaves Stop unchanged.
        /// </summary>
        private void ParameterTest(ParaTest t)
        {
            // Assigned just before the try; hdlResult resets it to 0 on each positive
            // TR_ProcResult change.
            int TimeOut;

            void hdlEnd(object? bf, bool val)
            {
            }

            void hdlResult(object? bt, bool val)
            {
                if (val) TimeOut = 0;
            }

            // Any other test returns here before the try, so no cleanup, substate change or
            // power-off takes place.
            if (t != TRTestUt.PT_Unxtime)
                return;
            RYI_Responds answer;
            SendInfo(MAtosMessage.LogResultMessage, t.Caption, Device.Equip.StrSN, DateTime.Now.ToString("dd.MM.yy"), DateTime.Now.ToString("HH:mm"));
            TimeOut = 0;
            try
            {
                MAtosFlgs.TR_EndOfProc.OnChangeSet += hdlEnd;
                MAtosFlgs.TR_ProcResult.OnChangeSet += hdlResult;

                // strings holds the reply lines that are logged on the terminator path.
                answer = _Drv.ExecCmdPara(t.Cmd, out var strings, 10000);
                if (answer.IfOk())
                    switch (answer.Code)
                    {
                        case 1: // OK test was started
                            SendInfo(MAtosMessage.InfoTestWorking);
                            // Here status comes from the WR handler, while the end flag polled
                            // below is still TR_EndOfProc.
                            MainStatusHandlerWR(false, false, out var _);
                            Thread.Sleep(200);
                            while (!MAtosFlgs.TR_EndOfProc.Value)
                            {
                                MainStatusHandlerWR(false, false, out var _);
                                if (Stop) break;

                                // With 200 ms steps, the check first fails at 10200, after 51
                                // sleeps without a result reset.
                                if (TimeOut > 10000)
                                {
                                    SendInfo(DCMessage.Error, t.Caption); // timeout
                                    return;
                                }
                                Thread.Sleep(200);
                                TimeOut += 200;
                            }
                            // wait for finished test
                            break;
                        case 2: // OK and EndOfTest
                            SendInfo(DCMessage.Error, t.Caption); // no test executed
                            break;
                        case 3:
                        default:
                            SendInfo(DCMessage.ErrRespNotOk, answer);
                            break;
                    }
                else if (answer.IfTerminator() && !string.IsNullOrEmpty(t.ResultMessage))
                {
                    // Logs the ResultMessage, then all reply lines as one message, then each line
                    // as its own message.
                    SendInfo(MAtosMessage.LogResultMessage, t.ResultMessage);
                    SendInfo(MAtosMessage.LogResultMessage, strings.ToArray());
                    foreach (var s in strings)
                    {
                        SendInfo(MAtosMessage.LogResultMessage, s);
                    }
                }
            }
            catch (Exception)
            {
                SendInfo(DCMessage.ErrCalib);
            }
            finally
            {
                // Unsubscribes both handlers so they do not outlive this call.
                MAtosFlgs.TR_EndOfProc.OnChangeSet -= hdlEnd;
                MAtosFlgs.TR_ProcResult.OnChangeSet -= hdlResult;
                ActState.SetSubState(Status.TRReady);
                TRPower(TRPowerStates.Off);
            }
        }

        /// <summary>
        /// Refreshes both the WR and TR main status, so the MAtosFlgs values read afterwards
        /// reflect both CPUs.
        /// </summary>
        private void CheckStatus()
        {
            StatusHandler_WR_MAIN(false, out var _);
            StatusHandler_TR_MAIN(false, true);
        }

        /// <summary>
        /// Executes a single SNS/SP test point on the TR CPU.
        /// </summary>
        /// <param name="tp">The test point instance to execute.</param>

        private void TRTest_TestOne(TestPunktTR tp)
        {
            // A null test point returns silently, before any option, frequency or status change.
            if (tp == null) return;
            SetOptions(OptionsTest, LogMessage);
            // Always measures at the 55 Hz setting, whatever the caller configured.
            SetParameterTR(mATOS.Freq_55Hz);
            // Reads status once so the protection loop below starts from current flag values.
            CheckStatus();
            // Blocks until all WR protection relays and sense flags have dropped, or until the
            // operator requests a stop, in which case the test point is skipped.
            while (MAtosFlgs.WR_ProtRel_H.Value | MAtosFlgs.WR_ProtRel_X.Value | MAtosFlgs.WR_ProtSenseH.Value | MAtosFlgs.WR_ProtSenseX.Value)
            {
                // Stop returns without measuring and without calling CheckResult on the test
                // point.
                if (Stop) return;
                LogMessage("TRTest2_SNS() Protect active");
                CheckStatus();
                // Polls every 100 ms and logs "Protect active" on each pass, so a long wait writes
                // many log lines.
                Thread.Sleep(100);
            }
            LogMessage($"TRTest2_SNS() {tp.Bez}");
            // The measure time passed here is always null, because TRTest2_SNS sends only points
            // without a TrMeasureTime to this method.
            var result = TR_Check_MeasImpQuick(tp.Setup, tp.GetUtestValue, tp.RelH, tp.RelX, true, tp.AdditionalCommands, tp.TrMeasureTime, null, true);
            // The test point judges its own pass or fail from the measurement result.
            tp.CheckResult(result);
        }

        /// <summary>
        /// Used for test points that have a TrMeasureTime. It performs a 55 Hz ratio measurement
        /// through MessenTR2_Generic, with gain modes taken from the point's additional commands.
        /// </summary>
        private void TRTest_Test_One_2(TestPunktTR tp)
        {
            // Every gain defaults to auto unless an additional command overrides it.
            var n = TRGainMode.Gain_Nauto;
            var x = TRGainMode.Gain_Xauto;
            var i = TRGainMode.Gain_Itauto;
            // If a command list holds more than one gain of the same type, the last one wins.
            // Commands of other types are not used here but reach MessenTR2_Generic through cmds.
            foreach (var cmd in tp.AdditionalCommands)
            {
                switch (cmd)
                {
                    case TRGainModeN nn: n = nn; continue;
                    case TRGainModeX xx: x = xx; continue;
                    case TRGainModeI ii: i = ii; continue;
                    // Earth-offset commands are sent to the device right away, before the
                    // measurement parameters are built.
                    case TRUearthOffset uo: uo.ExecCommand(); continue;
                }
            }
            // Ratio mode with automatic normal/inverse selection, using the point's setup, test
            // voltage and measure time.
            TrafoTR t = new()
            {
                MeasParameter = new TRMeasureParameter()
                {
                    TRMeasureSetup = tp.Setup,
                    Freq = mATOS.Freq_55Hz,
                    TRMeasMode = TRMeasureMode.Ratio,
                    GainN = n,
                    GainX = x,
                    GainI = i,
                    TRTestVolt = tp.GetUtestValue,
                    TRNorInv = TRNorInvMode.NorInv_Auto,
                    MeasureTime = tp.TrMeasureTime
                }
            };
            // Go_none is set before the measurement is started for step A.
            SetParameterTR(mAtosGoParameter.Go_none);
            // The additional commands are passed again here, so gain and earth-offset entries are
            // also visible to the generic routine.
            MessenTR2_Generic(t, null, mAtosGoStep.Step_A, out var result, cmds: tp.AdditionalCommands);
            tp.CheckResult(result);
        }


        /// <summary>
        /// Executes a procedural test (TestPunktTRProc) on the TR (transformer) CPU.
        /// </summary>
        /// <param name="tp">A <see cref="TestPunktTRProc"/> instance that controls the execution logic.</param>
        private void TRTest_TestProc(TestPunktTRProc tp)
        {
            // A null procedural test is ignored, and nothing is logged.
            if (tp == null) return;
            LogMessage($"TRTest_TestProc() {tp.Bez}");

            // In a procedural test all things are done inside the class.
            // This is a handler to call a method for executing the test.
            tp.ExecuteTest(this);
        }

        /// <summary>
        /// Executes SNS/SP tests on the TR CPU and logs results.
        /// </summary>
        /// <param name="sns">
        /// Selection of the test scope. Supported values: <c>eSelfTest</c>, <c>SelfTestTR</c>, <c>TestPunktTR</c>, <c>string</c>.
        /// </param>
        private void TRTest2_SNS(object sns)
        {
            // Assigned in every case that does not return, so the loop below always has a table.
            TestPunktTR[] tpArr;
            // True only when a whole self-test table runs; in that case a blank log line is
            // written after the loop to close the caption block.
            var handleCaption = true;
            SetOptions(OptionsTest, LogMessage);
            switch (sns)
            {
                // eSelfTestNone returns before any device command is sent.
                case eSelfTest @enum when @enum == eSelfTest.eSelfTestNone:
                    return;

                case eSelfTest enm:
                    // An enum value with no matching self test returns silently.
                    if (SelfTestTR.GetAllTests.All(selt => selt.SelfTest != enm))
                        return;
                    // convert
                    var selftest = SelfTestTR.GetAllTests.First(selt => selt.SelfTest == enm);
                    tpArr = selftest.Table;
                    // The caption is sent once before the points run, which is why the closing
                    // blank line is needed.
                    selftest.SendCaption();
                    break;

                case string string0: // Hex: "27" MAIN_RELAIS_SENS_H
                    tpArr = new[] { SelfTestTR.FindTest(string0) };
                    handleCaption = false;
                    break;

                case SelfTestTR selftestx:
                    tpArr = selftestx.Table;
                    selftestx.SendCaption();
                    break;

                case TestPunktTR valueTestPunktTRx:
                    tpArr = new[] { valueTestPunktTRx };
                    handleCaption = false;
                    break;

                default: return;
            }

            // Each test point has its own inner catch, so one failing point does not end the run;
            // only failures outside the loop reach the outer catch.
            try
            {
                // The unsafe force mode is enabled before any point runs and set back to auto in
                // the finally block.
                mAtosMisc.WR_Unsafe_Force.ExecCommand();
                ActState.SetSubState(Status.TRTest);
                foreach (var tp in tpArr)
                {
                    // Stop is checked only between test points. Returning here still runs the
                    // finally block, which cleans up and powers off.
                    if (Stop)
                        return;

                    try
                    {
                        switch (tp)
                        {
                            // Procedural points run their own ExecuteTest logic. All other points
                            // choose a measurement path by their TrMeasureTime.
                            case TestPunktTRProc tpProc:
                                TRTest_TestProc(tpProc);
                                break;

                            default:
                                // A null measure time selects the quick impedance check; any value
                                // selects the generic ratio measurement.
                                switch (tp.TrMeasureTime)
                                {
                                    case null:
                                        TRTest_TestOne(tp);
                                        break;
                                    default:
                                        TRTest_Test_One_2(tp);
                                        break;
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // The point is marked failed with its "Except" text and reported. The loop
                        // then continues with the next point.
                        tp.strResult = tp.ToString("Except");
                        tp.Pass = false;
                        tp.SendInfo();
                    }
                }

                if (handleCaption)
                    SendInfo(MAtosMessage.LogResultMessage, "");
            }
            catch (Exception e)
            {
                // Reports the exception text; the finally block still restores state.
                SendInfo(DCMessage.Error, $"SelfTest TR Error {e} ");
            }
            finally
            {
                // TRReady is restored, TR power is switched off and WR unsafe mode returns to
                // auto, whether the run ends normally, on Stop or on an error.
                ActState.SetSubState(Status.TRReady);
                TRPower(TRPowerStates.Off);
                mAtosMisc.WR_Unsafe_Auto.ExecCommand();
            }
        }

        #endregion

        /// <summary>
        ///     Initializes the state machine actions, transitions during the states and events.
        /// </summary>
        private void InitMainStateActionsTR()
        {
            //--------------------------------------------------------------------------------
            //	Sets up the actions to be performed and states to transition to while
            // 	performing various transitions.
            //--------------------------------------------------------------------------------

            // Set transitions going into TR
            Status.TR.EnteringState += (o, n) =>
            {
                // Entering TR starts with power off and clears any Stop left from an earlier run.
                TRPower(TRPowerStates.Off);
                Stop = false;
            };
            // Set transitions leaving TR
            Status.TR.LeavingState += (o, n) =>
            {
                // Leaving TR puts TR power into standby rather than off.
                TRPower(TRPowerStates.Standby);
            };

            // Each call handles only the command at the head of QueCmd. Most cases dequeue it with
            // Next after running it; the exceptions are noted at their cases.
            Status.TR.ExecState += () =>
            {
                switch (QueCmd.Peek())
                {
                    // An empty queue slot reads system info and pushes all parameters to the
                    // device before moving on.
                    case MATOSCommands.eCommands.Nothing:
                        SysInfoRw();
                        SetAllParameter();
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.Inactive: // Inactive
                        ActState.Set(Status.Inactive);
                        QueCmd.Next();
                        break;
                    // No Next here: the command stays at the head of the queue and is still
                    // pending after the change to Ready.
                    case MATOSCommands.eCommands.MasterModeWR: // Ready
                        ActState.Set(Status.Ready);
                        break;
                    case MATOSCommands.eCommands.MasterModeTR:
                        // If the parameter is not a TRMeasureSetup, nothing is executed and no
                        // error is reported. The == true comparison handles the null result.
                        if ((QueCmd.PeekPara() as TRMeasureSetup)?.ExecCommand().IsNotOk() == true)
                        {
                            SendInfo(DCMessage.ErrMainMode, null); // can't switch to master mode
                        }
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_MesseLL:
                        // The try/finally dequeues the command even if the measurement throws.
                        // Cases without it, such as TR_MesseABC, leave the command at the head
                        // when an exception escapes.
                        try
                        {
                            MessenTR_LL(QueCmd.PeekPara() as TrafoTR);
                        }
                        finally
                        {
                            QueCmd.Next();
                        }

                        break;
                    case MATOSCommands.eCommands.TR_MesseABC:
                        MessenTR_ABC(QueCmd.PeekPara() as TrafoTR);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_MeasureImpHFreqSweep:
                        try
                        {
                            MessenImp_FrSweep(QueCmd.PeekPara() as TrafoTR);
                        }
                        finally
                        {
                            QueCmd.Next();
                        }

                        break;
                    case MATOSCommands.eCommands.TR_MesseMagBalance:
                        MessenTR_MagBal(QueCmd.PeekPara() as TrafoTR);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_DetectOptimalVoltage:
                        AutoVoltage(QueCmd.PeekPara() as TrafoTR);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.SCI_DetectOptimalVoltage:
                        AutoVoltageSCI(QueCmd.PeekPara() as TrafoTR);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_DetectKZ:
                        TR_DetectKennzahl(QueCmd.PeekPara() as TrafoTR);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_DetectTrafo:
                        MessenTR2_Qmqm(QueCmd.PeekPara() as TrafoTR);
                        QueCmd.Next();
                        break;
                    // These two commands are only dequeued; no action is taken.
                    case MATOSCommands.eCommands.TR_ChkHX:
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_SendHeaderData:
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_CheckCalibrationValid:
                        // The uncalibrated message and the stop are issued when
                        // CheckCalibrationValid returns true.
                        if (CheckCalibrationValid())
                        {
                            SendInfo(DCMessage.ExcUncalibCalib);
                            // Stops the measurement while the current command is still dequeued.
                            StopMeasurement();
                        }
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_ClearResult:
                        OnGotResult(GotResultTR.GotResultTRClear());
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_ClearResult_Para:
                        // A parameter that is not a step sequence clears nothing, but the command
                        // is still dequeued.
                        if (QueCmd.PeekPara() is IEnumerable<mAtosGoStep> stepsTR)
                            foreach (var step in stepsTR)
                            {
                                // Clears the results whose keys match the step pattern: a step
                                // whose Step text is A produces the pattern A.*.
                                OnGotResult(GotResultTR.GotResultTRClear($"{step.Step}.*"));
                            }

                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.MB_ClearResult_Para:
                        if (QueCmd.PeekPara() is IEnumerable<mAtosGoStep> stepsMB)
                            foreach (var step in stepsMB)
                            {
                                OnGotResult(GotResultTR.GotResultMBClear($"{step.Step}.*"));
                            }

                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_MakeCalib:
                        // A parameter of another type gives null, which is passed to the
                        // calibration as it is.
                        var c0 = QueCmd.PeekPara() as CalibTRParameter;
                        MakeCalibTRRatio(c0, false);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.Wait100ms:
                        Thread.Sleep(100);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.Wait200ms:
                        Thread.Sleep(200);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_TestRelais:
                        var testRelAny = QueCmd.PeekPara();
                        // The parameter may be any type that TRTest2_SNS accepts; unsupported
                        // types return there without action.
                        TRTest2_SNS(testRelAny);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_NorInv_Auto:
                        TRNorInvMode.NorInv_Auto.ExecCommand();
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_TestParameter:
                        // This is a direct cast, so a wrong parameter type throws
                        // InvalidCastException before Next runs.
                        TRParameterTest((TRTestParameter)QueCmd.PeekPara());
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.Start: // Start
                        OnMeasureStarted(EventArgs.Empty);
                        QueCmd.Next();
                        // Clears a Stop left over from the previous command, so the new run is not
                        // aborted at its start.
                        if (Stop) // is stop from last command, reset Stop flag.
                            Stop = false;
                        break;
                    case MATOSCommands.eCommands.Finish: // finish
                        // An active emergency keeps its state, and the substate is not overwritten
                        // with TRReady.
                        if (!ActState.isErrorEmergency()) // do not override emergency.
                            ActState.SetSubState(Status.TRReady);
                        Stop = false;
                        // Finish empties the whole queue instead of calling Next, so anything
                        // queued after it is discarded.
                        QueCmd.Clear();
                        OnMeasureEnded();
                        break;
                    case MATOSCommands.eCommands.NewMessageSet: // start a set of messages
                        SendInfo(MAtosMessage.LogResultMessageNew, "");
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.NewMessageLast: // last message in a set
                        SendInfo(MAtosMessage.LogResultMessageLast, QueCmd.PeekPara());
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_HWReset:
                        // Resets the TR CPU through the driver's serial port.
                        DeviceControl_PSOC.PSOCReset_CPU(DeviceControl_PSOC.ATOSCPUs.TR, _Drv.SerPort.SerPort);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.WR_HWReset:
                        DeviceControl_PSOC.PSOCReset_CPU(DeviceControl_PSOC.ATOSCPUs.WR, _Drv.SerPort.SerPort);
                        QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.TR_TapWait:
                        // Dequeued only when ThreadAction returns true; until then the same
                        // command is handled again on each later call.
                        if(TapController.ThreadAction()) QueCmd.Next();
                        break;
                    case MATOSCommands.eCommands.WR_SyncTime:
                        WRSyncTime();
                        QueCmd.Next();
                        break;
                    default:
                        // Unknown commands throw and stay at the head of the queue.
                        throw new NotSupportedException($"Status.TR {QueCmd.Peek()}");
                }

                // Runs after every handled command, but not after one that throws. A latched
                // emergency moves the state to Error/ErrEmergency unless an emergency is already
                // active.
                if (!ActState.isErrorEmergency() && DeviceControlDev.MAtosFlgs.TR_Emergency_pressed.ValueLatched)
                {
                    ActState.Set(Status.Error, Status.ErrEmergency);
                }

            };

            //////////////////////////////// TRReady
            Status.TRReady.EnteringState += (o, n) =>
            {
                // Entering TRReady turns auto-invert off, enables the Go button and opens the
                // measurement setup.
                WRUUAutoInvert.PM_AutoInv_Off.ExecCommand();
                // enable go-button
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                TRMeasureSetup.Open.ExecCommand();
            };
        }

        /// <summary>
        ///     Get/Set periodic timer for sync.
        /// </summary>
        public bool TimerRunning
        {
            get => _TimerRunning;
            set
            {
                // Setting true stores the current temperatures as the T0 reference and starts a
                // sync-only WR measurement with zero RX time offset. The returned task is
                // discarded and not awaited.
                if (value)
                {
                    WRMeasureParameter wrParam = new() { Caption = new mAtosCaption("Sync"), TimeOffset = new WRTimeOffset(WRTimeOffset.TimeOffsetSync.RX, 0.0) };
                    var temp = TemperatureReader.Instance.GetLastTemperatures(); // Alle Temperaturen
                    TemperaturesAtT0 = temp.Temperatures;
                    _ = StartWRMeasure(eWRMeasureMode.SyncOnly, wrParam, null);
                }
                else
                {
                    // Setting false drops the T0 temperature reference.
                    TemperaturesAtT0 = null;
                }
                // The field is stored after the side effects, so setting true again while already
                // running starts another sync measurement.
                _TimerRunning = value;
            }
        }

        public void CheckFWWR(int Vers)
        {
            // Only a lower version is reported; an equal version passes. For example, with Vers 12
            // and firmware version 11, the message reads "Main 11".
            if (this.Device.FWMain.Vers_Vvv < Vers)
            {
                SendInfo(MAtosMessage.ErrFWVersions, $"Main {this.Device.FWMain.Vers_Vvv}");
            }
        }

        /// <summary>
        /// Queue WR sound tests for the provided test descriptors.
        /// </summary>
        /// <param name="N">ParaIdWRTest instances or collections thereof.</param>
        /// <remarks>
        /// Each supplied <see cref="ParaIdWRTest"/> is enqueued individually.
        /// </remarks>
        public void StartWRTestRelais(params object[] N)
        {
            // If the device is not in any ready state, the caller is told and nothing is queued.
            if (!ActState.isAnyReady())
            {
                SendInfo(MAtosMessage.ExcmAtosNotReady);
                return;
            }

            // Switches to WR master mode before queueing, so the commands run in the WR state.
            MasterModeWR();
            foreach (var a in N)
            {
                // A collection is unpacked only one level deep, and a nested collection inside it
                // is queued as a single item. No Start or Finish commands are added around these
                // entries.
                if (a is ICollection col)
                {
                    foreach (var a1 in col)
                    {
                        QueCmd.NewCmd(MATOSCommands.eCommands.WR_TestRelais, a1);
                    }
                }
                else
                {
                    QueCmd.NewCmd(MATOSCommands.eCommands.WR_TestRelais, a);
                }
            }
        }

        public bool StartCalibWR(CalibWRParameter[] CalParams)
        {
            // Emergency is checked first: it sets the Error substate and returns false without
            // queueing.
            if (ActState.isErrorEmergency())
            {
                SendInfo(DCMessage.ErrEmergencyPressed);
                ActState.SetSubState(Status.Error);
                return false;
            }

            if (!ActState.isAnyReady())
            {
                SendInfo(MAtosMessage.ExcmAtosNotReady);
                return false;
            }

            // Clears Stop before queueing; the single-parameter overload below does not do this.
            Stop = false;
            MasterModeWR();

            // The queue is bracketed by Start and Finish. Two parameters give eight commands:
            // Start, then NewMessageSet, WR_MakeCalib and NewMessageLast for each parameter, then
            // Finish. An empty array queues only Start and Finish and still returns true.
            QueCmd.NewCmd(MATOSCommands.eCommands.Start);
            SendInfo(DCMessage.Info, "StartCalib()", "Calib");

            foreach (var c in CalParams)
            {
                QueCmd.NewCmd(MATOSCommands.eCommands.NewMessageSet);
                QueCmd.NewCmd(MATOSCommands.eCommands.WR_MakeCalib, c);
                QueCmd.NewCmd(MATOSCommands.eCommands.NewMessageLast);
            }

            QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
            return true;
        }

        /// <summary>
        /// Same checks and bracketing as the array overload, but with no message-set commands, no
        /// Stop reset and no result returned to the caller.
        /// </summary>
        public void StartCalibWR(CalibWRParameter CalPara)
        {
            if (ActState.isErrorEmergency())
            {
                SendInfo(DCMessage.ErrEmergencyPressed);
                ActState.SetSubState(Status.Error);
                return;
            }

            if (!ActState.isAnyReady())
            {
                SendInfo(MAtosMessage.ExcmAtosNotReady);
                return;
            }

            MasterModeWR();
            QueCmd.NewCmd(MATOSCommands.eCommands.Start);
            SendInfo(DCMessage.Info, "StartCalib()", "Calib");
            QueCmd.NewCmd(MATOSCommands.eCommands.WR_MakeCalib, CalPara);
            QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
        }
    }
}
