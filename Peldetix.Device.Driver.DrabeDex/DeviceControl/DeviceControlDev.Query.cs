/*
 * Sends query commands to the device through the serial driver and runs the control thread's state
 * machine. Each query helper sends a text command with _Drv.ExecCmd and accepts the reply only
 * when IfTerminator succeeds and the reply starts with the expected signature. It then parses
 * comma and semicolon fields into an out value, a dictionary or a HWFW record, and reports through
 * SendInfo. InitMainStateActions attaches entering, exec and leaving handlers to the Status
 * states, and ThreadDeviceHandler loops over them every 10 ms, turning each exception type into
 * messages and state changes. The handlers share the QueCmd command queue, the serial port, the
 * MAtosFlgs flags and the TR/WR error counters.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;

using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using System.Runtime.InteropServices;
using static Peldetix.Device.Driver.Lib.DeviceControl.DCMessage;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.TransformerTable;
using System.Diagnostics;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        /// <summary>
        /// Sends one command with a timeout argument of 500 and reports the raw reply as system
        /// info, or the command prefixed with "Err: " when IfTerminator fails; no signature check
        /// is made here.
        /// </summary>
        private void QuerySendInfo(string cmd)
        {
            if (_Drv.ExecCmd(cmd, out string val, 500).IfTerminator())
                SendInfo(DCMessage.InfoSys, cmd, val);
            else
                SendInfo(DCMessage.InfoSys, "Err: " + cmd);
        }

        /// <summary>
        /// Runs the fixed list of diagnostic commands only while exeQuery is set to go, and calls
        /// FINISH afterwards, so the list runs once per GO.
        /// </summary>
        private void Query()
        {
            if (exeQuery.isGoAndRun())
            {
                QuerySendInfo("wgv");
                QuerySendInfo("wgvb");
                QuerySendInfo("wgvx");
                QuerySendInfo("wgid");
                QuerySendInfo("wgvp");
                QuerySendInfo("wcu1");
                QuerySendInfo("wcu2");
                QuerySendInfo("wci1");
                QuerySendInfo("wci2");
                QuerySendInfo("wgc");
                QuerySendInfo("XXXXX");
                // Marks the query done so that later calls of SysInfoRw skip the list until
                // something sets exeQuery going again.
                exeQuery.FINISH();
            }
        }

        /// <summary>
        /// Reads a reply of the form "signature,value,..." and parses the second comma field into
        /// an int; for example, a matching reply "X,42" gives 42. An empty or null sig accepts any
        /// terminated reply.
        /// </summary>
        private void QueryCmd_Int(string cmd, string sig, out int val)
        {
            if (_Drv.ExecCmd(cmd, out string resp).IfTerminator() && (string.IsNullOrEmpty(sig) || resp.StartsWith(sig)))
            {
                // The reply must contain at least one comma here, because element 1 of the split
                // is read without a length check.
                ParameterHandling.GetValue(resp.Split(',')[1], out val);
                if (bLogSysInfo)
                    SendInfo(DCMessage.InfoSys, cmd, resp);
                return;
            }
            // On a missing terminator or a signature mismatch the caller gets 0, which can't be
            // told apart from a real 0 reading, and a warning is sent.
            val = 0;
            SendInfo(DCMessage.Warning, cmd);
        }

        /// <summary>
        /// Gives back the whole reply, signature included, without splitting it; on failure it
        /// gives an empty string and sends a warning.
        /// </summary>
        private void QueryCmd_Str(string cmd, string sig, out string val)
        {
            if (_Drv.ExecCmd(cmd, out string resp).IfTerminator() && (string.IsNullOrEmpty(sig) || resp.StartsWith(sig)))
            {
                val = resp;
                if (bLogSysInfo)
                    SendInfo(DCMessage.InfoSys, cmd, resp);
                return;
            }
            val = string.Empty;
            SendInfo(DCMessage.Warning, cmd);
        }

        /// <summary>
        /// Parses gain correction groups from a reply with a timeout argument of 400 into list
        /// under name, and returns the driver result so the caller can see whether the device
        /// answered even when the signature didn't match.
        /// </summary>
        private RYI_Responds QueryCmd_GainKorr(string cmd, string sig, string name, Dictionary<string, Parameters.clGainKorr> list)
        {
            var ret = _Drv.ExecCmd(cmd, out string resp, 400);
            if (ret.IfTerminator() && (string.IsNullOrEmpty(sig) || resp.StartsWith(sig)))
            {
                // if resp ends with ';' ignore this ';'
                var parts = resp.Trim(';').Split(';');
                // Element 0 holds the reply header and is skipped. Each later ';' group must have
                // at least five comma fields. Every entry is stored under the same name, so a later
                // group or a repeated query replaces the earlier entry.
                for (int i = 1; i < parts.Length; i++)
                {
                    var items = parts[i].Split(',');

                    // Bitwise '|' instead of '||' makes all four GetValue calls run, so a, b, c
                    // and d are all assigned; the combined result is discarded.
                    _ = ParameterHandling.GetValue(items[0], out float a) |
                    ParameterHandling.GetValue(items[1], out float b) |
#pragma warning disable S1450 // Private fields only used as local variables in methods should become local variables
                    ParameterHandling.GetValue(items[2], out float c) |
#pragma warning restore S1450 // Private fields only used as local variables in methods should become local variables
                    ParameterHandling.GetValue(items[3], out float d);
                    // The fifth field is parsed on its own, outside the combined expression, so
                    // its result is ignored as well.
                    ParameterHandling.GetValue(items[4], out float t);
                    list[name] = new(name, a, b, c, d, t);
                }
                if (bLogSysInfo)
                    SendInfo(DCMessage.InfoSys, cmd, resp);
            }
            else
                SendInfo(DCMessage.Warning, cmd);
            return ret;
        }

        /// <summary>
        /// Fills a key/value dictionary from a reply with a timeout argument of 200, in which ';'
        /// separates the groups and the first group is a header that the loop skips.
        /// </summary>
        private RYI_Responds QueryCmd_CalibInfo(string cmd, string sig, Dictionary<string, object> list)
        {
            var ret = _Drv.ExecCmd(cmd, out string resp, 200);
            if (ret.IfTerminator() && (string.IsNullOrEmpty(sig) || resp.StartsWith(sig)))
            {
                // if resp ends with ';' ignore this ';'
                var parts = resp.TrimEnd(';').Split(';');
                // Only the end of the reply is trimmed here, unlike in QueryCmd_GainKorr, so a
                // leading ';' would produce an empty header element.
                for (int i = 1; i < parts.Length; i++)
                {
                    var items = parts[i].Split(',');
                    // A group with exactly two fields is a typed entry: "gain,1.25" stores the
                    // double 1.25 under "gain", and "count,7" stores the int 7, because the '.'
                    // test chooses the number type.
                    if (items.Length == 2)
                    {
                        ParameterHandling.GetValue(items[0], out string key);
                        if (items[1].Contains('.'))
                        {
                            ParameterHandling.GetValue(items[1], out double a);
                            list[key] = a;
                        }
                        else
                        {
                            ParameterHandling.GetValue(items[1], out int a);
                            list[key] = a;
                        }
                    }
                    else
                        list[items[0]] = parts[i][(items[0].Length + 1)..];
                }
                if (bLogSysInfo)
                    SendInfo(DCMessage.InfoSys, cmd, resp);
            }
            else
                SendInfo(DCMessage.Warning, cmd);
            return ret;
        }

        /// <summary>
        /// Works like QueryCmd_Int but parses a float, and on failure gives NaN rather than 0, so a
        /// caller can tell a failed read from a zero reading.
        /// </summary>
        private void QueryCmd_Flt(string cmd, string sig, out float val)
        {
            if (_Drv.ExecCmd(cmd, out string resp).IfTerminator() && (string.IsNullOrEmpty(sig) || resp.StartsWith(sig)))
            {
                ParameterHandling.GetValue(resp.Split(',')[1], out val);
                if (bLogSysInfo)
                    SendInfo(DCMessage.InfoSys, cmd, resp);
                return;
            }
            val = float.NaN;
            SendInfo(DCMessage.Warning, cmd);
        }

        /// <summary>
        /// Runs QueryNameRanVersSN and then adjusts the result. A RAN of "99999" is rewritten to
        /// "50999". For RAN "55054" the serial string is rebuilt from iSN with the pattern
        /// "0000-0000", so iSN 12345678 becomes "1234-5678".
        /// </summary>
        public RYI_Responds QueryNameRanVersSN_PS(string cmd, string sig, HWFW hw)
        {
            RYI_Responds val = QueryNameRanVersSN(cmd, sig, hw);
            if (val.IfTerminator())
            {
                // The two checks run in this order, so a rewritten "50999" never takes the "55054"
                // branch.
                if (hw.RAN == "99999")
                    hw.RAN = "50999";
                if (hw.RAN == "55054")
                    hw.SN = hw.iSN.ToString("0000-0000");
            }
            else
                SendInfo(DCMessage.Warning, cmd);
            return val;
        }

        /// <summary>
        /// Expects a comma reply of the form signature,name,RAN,version,serial-number and writes
        /// fields 1 to 4 straight into hw. The signature is tested only against the first comma
        /// field.
        /// </summary>
        public RYI_Responds QueryNameRanVersSN(string cmd, string sig, HWFW hw)
        {
            string resp = string.Empty;
            var ret = _Drv.ExecCmd(cmd, out resp);
            // The reply is split before the terminator check, so the signature test runs on
            // whatever text the driver returned.
            string[] parts = resp.Split(',');
            if ((parts[0].StartsWith(sig)) && ret.IfTerminator())
            {
                ParameterHandling.GetValue(parts[1], out hw.Name);
                ParameterHandling.GetValue(parts[2], out hw.RAN);
                // The version is parsed into a local and then assigned, because a property can't
                // be passed as an out argument, unlike the fields hw.Name, hw.RAN and hw.iSN.
                ParameterHandling.GetValue(parts[3], out Version ver);
                hw.Vers = ver;
                ParameterHandling.GetValue(parts[4], out hw.iSN);
                if (bLogSysInfo)
                    SendInfo(DCMessage.InfoSys, cmd, hw);
            }
            else
                SendInfo(DCMessage.Warning, cmd);
            return ret;
        }

        public string ComPortHostII { get; set; }

        
        /// <summary>
        /// Sends the id command, with one repeat if the first attempt isn't terminated, and then
        /// calls GetMAtosSysInfo up to three times until mAtosType reports present. Afterwards it
        /// sends an Init info message with the type and the first two version components.
        /// </summary>
        private void ReadTypeAndVersion()
        {
            if (!_Drv.ExecCmd("wgid").IfTerminator())
            {
                //time for one chance for retry
                var kk = _Drv.ExecCmd("wgid");
            }
            GetMAtosSysInfo(0);

            if (!Device.Equip.mAtosType.isPresent)
                GetMAtosSysInfo(0);

            if (!Device.Equip.mAtosType.isPresent)
                GetMAtosSysInfo(0);
            // Version.ToString(2) gives only major.minor, for example "2.5" for version 2.5.1.
            SendInfo(DCMessage.Info, "Init", Device.Equip.mAtosType, Device.Equip.Vers.ToString(2));
        }

        /// <summary>
        /// Runs the read checks, the write checks and the one-shot diagnostic query in that order,
        /// then calls TaskPriority(true). Init, Ready and Error all run this on each pass.
        /// </summary>
        private void SysInfoRw()
        {
            CheckSysRead();
            CheckSysWrite();
            Query();
            TaskPriority(true);
        }

        /// <summary>
        /// Attaches the handlers of every state used by the control loop. Init, Ready and Error are
        /// major states, and ErrTRNoCom, ErrWRNoCom, ErrEmergency, ErrProtect and ErrGen are
        /// sub-states that hand control among themselves through ErrGen.
        /// </summary>
        private void InitMainStateActions()
        {
            // Each entry into Init discards the equipment data, starts a new system info read and
            // clears the TR parameters and the TR/WR start times, so a re-init after a reset or an
            // error starts from empty values.
            Status.Init.EnteringState += (_, _) =>
            {
                Device.Equip = new();
                exeReadSysInfo.GO();
                ActualParameterTR.Invalidate();
                TimeStartTR_ms = 0;
                TimeStartWR_ms = 0;
            };
            Status.Init.ExecState += () =>
            {
                // Until the device has identified itself, each pass waits one second and repeats
                // the sysinfo query, so the loop polls about once per second.
                if (!Device.Equip.mAtosType.isPresent)
                {
                    Thread.Sleep(1000);

                    //Check for safety if the com port was closed. It could happen that the port was reset.
                    if (!_Drv.SerPort.IsOpen)
                    {
                        // A failed re-open is ignored; the next pass tries again after the
                        // one-second wait.
                        try
                        {
                            _Drv.SerPort.Open();
                            Logging.AppendText("Serial port re-opened.");
                        }
                        catch (Exception)
                        {

                        }
                    }

                    GetMAtosSysInfo(0);
                }
                else
                {
                    // Once the type is known, the read and write checks run on each pass, and the
                    // board, host, firmware and license steps below run only after exeReadSysInfo
                    // reports finished.
                    SysInfoRw();
                    if (exeReadSysInfo.isFinished())
                    {
                        // The message is sent only when both boards are below 200. Main 150 with
                        // MUX 180 sends "Main 150, MUX 180", while Main 210 with MUX 180 sends
                        // nothing.
                        if (Device.HWMUX.Vers_Vvv < 200 && Device.HWMain.Vers_Vvv < 200)
                        {
                            var ver = $"Main {Device.HWMain.Vers_Vvv}, MUX {Device.HWMUX.Vers_Vvv}";
                            SendInfo(MAtosMessage.ExcBoardVersions, ver);
                        }
                        CheckHostII();
                        CheckFWTR(225);

                        CheckFWWR(266);
                        Devices.mAtosMisc.WR_Unsafe_Auto.ExecCommand();

                        // The host watchdogs of both boards are disabled only when a debugger is
                        // attached.
                        if (Debugger.IsAttached)
                        {
                            Devices.mAtosMisc.TR_HostWatchdog_Disable.ExecCommand();
                            Devices.mAtosMisc.WR_HostWatchdog_Disable.ExecCommand();
                        }

                        License.Licenses.CreateInstance(this);

                        // Init moves to Ready as the last step, after the license instance has
                        // been created.
                        ActState.Set(Status.Ready);
                    }
                }
            };


            // Inactive closes the device port on entry and re-opens it on leave, so the port is
            // released only while that state lasts.
            Status.Inactive.EnteringState += (_, _) =>
                {
                    _Drv.SerPort.Close();
                };
            Status.Inactive.ExecState += () =>
                {

                };
            Status.Inactive.LeavingState += (_, _) =>
                {
                    _Drv.SerPort.Open();
                };

            // Entering Ready resets both communication error counters, so an error that led here
            // through ErrGen does not return at once. It also opens the TR measure setup and
            // enables the Go button on the GUI.
            Status.Ready.EnteringState += (_, _) =>
                {
                    WRErrCnt.ResetError();
                    TRErrCnt.ResetError();
                    Devices.TRMeasureSetup.Open.ExecCommand();
                    //Notify Button states on the GUI
                    EventNewSettings.Invoke(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                };
            // Handles one queued command per pass. Peek reads the head without removing it, and
            // only the branches that call Next or Clear consume it.
            Status.Ready.ExecState += () =>
                {
                    SysInfoRw();
                    switch (QueCmd.Peek())
                    {
                        case MATOSCommands.eCommands.Nothing:
                            QueCmd.Next();
                            break;
                        case MATOSCommands.eCommands.Inactive:
                            {
                                ActState.Set(Status.Inactive);
                                QueCmd.Next();
                            }
                            break;
                        // The master-mode commands switch to the WR or TR state without calling
                        // Next, so the command stays at the head of the queue after the switch.
                        case MATOSCommands.eCommands.MasterModeWR:
                            {
                                Devices.mAtosMisc.WR_RelaisWarnLamp_Auto.ExecCommand();
                                ActState.Set(Status.WR, Status.WRReady);
                            }
                            break;
                        case MATOSCommands.eCommands.MasterModeTR:
                            {
                                Devices.mAtosMisc.WR_RelaisWarnLamp_Auto.ExecCommand();
                                ActState.Set(Status.TR, Status.TRReady);
                            }
                            break;
                        case MATOSCommands.eCommands.TR_HWReset:
                            DeviceControl_PSOC.PSOCReset_CPU(DeviceControl_PSOC.ATOSCPUs.TR, _Drv.SerPort.SerPort);
                            QueCmd.Next();
                            break;
                        case MATOSCommands.eCommands.WR_HWReset:
                            DeviceControl_PSOC.PSOCReset_CPU(DeviceControl_PSOC.ATOSCPUs.WR, _Drv.SerPort.SerPort);
                            QueCmd.Next();
                            break;
                        // Finish ends the measurement and drops every command still queued.
                        case MATOSCommands.eCommands.Finish:
                            {
                                OnMeasureEnded();
                                QueCmd.Clear();
                                break;
                            }
                        case MATOSCommands.eCommands.WR_SyncTime:
                            {
                                WRSyncTime();
                                QueCmd.Next();
                                break;
                            }
                        // An unknown command is skipped and the rest of the queue is discarded.
                        default:
                            QueCmd.Next();
                            QueCmd.Clear();
                            break;
                    }

                    // Checked after the command, on each Ready pass, so an emergency flag moves
                    // the device to ErrEmergency even when the queue is empty; the
                    // isErrorEmergency test stops it from re-entering.
                    if (!ActState.isErrorEmergency() && MAtosFlgs.WR_Emergency.Value)
                        ActState.Set(Status.Error, Status.ErrEmergency);
                };
            // Any entry into Error first puts the measure mode and the WR multiplexer into idle,
            // then stops the measurement and raises the end-of-measurement notification.
            Status.Error.EnteringState += (_, _) =>
                {
                    Devices.mAtosMeasMode.idle.ExecCommand();
                    Devices.WRMuxMeasureSetup.MuxWR_Idle.ExecCommand();
                    StopMeasurement();
                    OnMeasureEnded();
                };

            Status.Error.ExecState += SysInfoRw;

            // A local captured by the two ErrTRNoCom lambdas below, so it survives between passes
            // and is reset only when the state is entered.
            int ErrorMainCounter = 0;
            Status.ErrTRNoCom.EnteringState += (_, _) =>
                {
                    ErrorMainCounter = 0;
                };
            // Goes back to ErrGen once the TR error counter clears. Otherwise the counter is
            // compared before it is incremented, so the twelfth consecutive pass sets Init and
            // throws ExcPsocReboot, which ThreadDeviceHandler catches.
            Status.ErrTRNoCom.ExecState += () =>
                {
                    if (!TRErrCnt.Error)
                        ActState.SetSubState(Status.ErrGen);

                    if (ErrorMainCounter++ > 10)
                    {
                        ErrorMainCounter = 0;
                        ActState.Set(Status.Init);
                        throw new ExCept.ExcPsocReboot();
                    }

                    // Input is discarded on each pass, so a reply that arrives late is not read as
                    // the answer to a later command.
                    _Drv.SerPort.DiscardInBuffer();
                };
            // Unlike the TR case, the WR communication error has no pass limit: it waits 100
            // before discarding input and stays until WRErrCnt clears.
            Status.ErrWRNoCom.ExecState += () =>
                {
                    if (!WRErrCnt.Error)
                        ActState.SetSubState(Status.ErrGen);

                    Thread.Sleep(100);
                    _Drv.SerPort.DiscardInBuffer();
                };

            Status.ErrEmergency.EnteringState += (_, _) =>
                {
                    QueCmd.Clear();
                };
            // The latches are cleared and the state returns to ErrGen only when both the WR and TR
            // emergency inputs are released; until then the queue is emptied on each pass so that
            // no queued command runs.
            Status.ErrEmergency.ExecState += () =>
                {
                    //Wait, until reset
                    if (!MAtosFlgs.WR_Emergency.Value && !MAtosFlgs.TR_Emergency_pressed.Value)
                    {
                        MAtosFlgs.WR_Emergency.ValueLatched = false;
                        MAtosFlgs.TR_Emergency_pressed.ValueLatched = false;
                        ActState.SetSubState(Status.ErrGen);
                    }
                    QueCmd.Clear();
                    // The WR latch is cleared on each pass, even while the input is still active.
                    MAtosFlgs.WR_Emergency.ValueLatched = false;
                };
            // Protection is left, and both sense latches cleared, only when both sense inputs have
            // dropped.
            Status.ErrProtect.ExecState += () =>
                {
                    if (!MAtosFlgs.WR_ProtSenseH.Value && !MAtosFlgs.WR_ProtSenseX.Value)
                    {
                        ActState.SetSubState(Status.ErrGen);
                        MAtosFlgs.WR_ProtSenseH.ValueLatched = MAtosFlgs.WR_ProtSenseX.ValueLatched = false;
                    }
                };

            // Picks the error sub-state by priority, with TR communication first, then WR
            // communication, emergency and protection. When none of them applies the device
            // returns to Ready.
            Status.ErrGen.ExecState += () =>
                {
                    if (TRErrCnt.Error)
                    {
                        ActState.SetSubState(Status.ErrTRNoCom);
                        return;
                    }
                    if (WRErrCnt.Error)
                    {
                        ActState.SetSubState(Status.ErrWRNoCom);
                        return;
                    }
                    if (MAtosFlgs.WR_Emergency.Value || MAtosFlgs.TR_Emergency_pressed.Value)
                    {
                        ActState.SetSubState(Status.ErrEmergency);
                        return;
                    }
                    if (MAtosFlgs.WR_ProtSenseH.Value || MAtosFlgs.WR_ProtSenseX.Value)
                    {
                        ActState.SetSubState(Status.ErrProtect);
                        return;
                    }
                    ActState.Set(Status.Ready);
                };

            // Runs only for a BypassComHost command, whose parameter is the serial port to hand
            // over. Both that port and the device port are closed while the external bypass
            // process runs, so the process can use them.
            Status.TestBypass.ExecState += () =>
            {
                if (QueCmd.Peek() == MATOSCommands.eCommands.BypassComHost)
                {
                    var port = QueCmd.PeekPara() as SerialPort;
                    bool Host2Open = port is not null && port.IsOpen;
                    if (Host2Open)
                        port?.Close();
                    if (_Drv.SerPort.IsOpen)
                        _Drv.SerPort.Close();
                    try
                    {
                        // Only a port named exactly "COM1" selects the host link; a null port or any other
                        // name selects the USB link.
                        StartExtBypass(port is not null && port.PortName == "COM1" ? src.host : src.usb);
                        // Waits in 100 steps until Stop is set or the bypass process exits; the
                        // finally block then stops the bypass and re-opens both ports, including
                        // when an exception is thrown.
                        while (!Stop)
                        {
                            Thread.Sleep(100);
                            if (ByPassProcess.HasExited)
                                break;
                        }
                    }
                    finally
                    {
                        StopExtBypass();
                        _Drv.SerPort.Open();
                        // The host port is re-opened only if it was open before the bypass.
                        if (Host2Open)
                            port?.Open();
                    }
                }
                // Any command that reaches TestBypass ends with a return to Init and a consumed
                // queue entry, so the device is identified again after the ports come back.
                ActState.Set(Status.Init);
                QueCmd.Next();
            };

            // Entering is called directly after Set, so the Init entry actions run once here,
            // before the control loop's first Exec.
            ActState.Set(Status.Init);
            Status.Init.Entering(null);
        }

        /// <summary>
        /// Tests the configured HostII port first. If the device isn't there, on Windows it
        /// searches for it and stores the port it finds in ComPortHostII; on other platforms it
        /// only logs an error. When the Windows search finds nothing, no message is logged.
        /// </summary>
        private void CheckHostII()
        {
            if (Peldetix.Device.Driver.DrabeDex.DRM.DRM_RecordingThread.CheckDevice(this, ComPortHostII))
            {
                SendInfo(MAtosMessage.DataComPortHostII, ComPortHostII);
                LogMessage("HostII found on Port " + ComPortHostII);
            }
            else
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string sPosssibleHostII = Peldetix.Device.Driver.DrabeDex.DRM.DRM_RecordingThread.AutoFindDevicePort(this);
                    if (!string.IsNullOrEmpty(sPosssibleHostII))
                    {
                        ComPortHostII = sPosssibleHostII;
                        LogMessage("HostII found on Port " + sPosssibleHostII + "!");
                        SendInfo(MAtosMessage.DataComPortHostII, sPosssibleHostII);
                    }
                }
                else
                {
                    LogMessage("ERROR: HostII not found on Port " + ComPortHostII + "!");
                }
            }
        }




        /// <summary>
        /// Drives the continuity check through the fast DRM handler. Prepare creates the handler
        /// and subscribes to its trigger event, StartI1 or StartI2 restarts it with the matching
        /// mode and test level, and Stop shuts it down. Every step does nothing when
        /// DiscontinuityCheck is off or no tap parameters exist.
        /// </summary>
        private void DiscontuinityTest(eDiscontinuity cmd)
        {
            if (TapController.Parameter == null)
                return;

            bool CheckDisContinuity = TapController.Parameter.DiscontinuityCheck;
            // The ongoing flag is read before the switch, so a Start that arrives while events are
            // already being sent does not restart the handler.
            bool bOngoingDiscontinuity = SendDisContinuityEvents;

            switch (cmd)
            {
                case eDiscontinuity.Prepare:
                    {
                        if (CheckDisContinuity)
                        {
                            //Create fast Device
                            Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.CreateFastHandler(this);
                            if (Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.isCreated)
                            {
                                // Removing the handler before adding it keeps a single
                                // subscription when Prepare runs more than once.
                                Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.FastHandler.TriggerEvent -= FastHandler_TriggerEvent;
                                Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.FastHandler.TriggerEvent += FastHandler_TriggerEvent;
                            }
                            SendDisContinuityEvents = false;
                        }
                    }
                    break;
                case eDiscontinuity.StartI1:
                case eDiscontinuity.StartI2:
                    {
                        if (CheckDisContinuity)
                        {
                            if (!bOngoingDiscontinuity)
                            {
                                LogMessage("Continuity Start");
                                //Setup
                                var drm = Peldetix.Device.Driver.DrabeDex.DRM.DRM_Config.DRMConfig_Continuity(new Peldetix.Device.Driver.DrabeDex.DRM.DRM_Mode(cmd == eDiscontinuity.StartI1 ? "CONT I1" : "CONT I2"), TapController.Parameter.Discontinuity_TestLevel);
                                Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.FastHandler?.Restart(drm);
                                // Trigger events are suppressed for the first 1000 ticks after a
                                // start.
                                SkipUntilTick = Environment.TickCount + 1000;
                                SendDisContinuityEvents = true;
                            }
                        }
                    }
                    break;
                case eDiscontinuity.Stop:
                    {
                        if (CheckDisContinuity)
                        {
                            // The flag is cleared before the handler stops, so trigger events that
                            // arrive during shutdown are ignored.
                            SendDisContinuityEvents = false;
                            LogMessage("Continuity Stop");
                            Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.StopFastHandler();
                            if (Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.isCreated)
                                Peldetix.Device.Driver.DrabeDex.DRM.DRM_Handler.FastHandler.TriggerEvent -= FastHandler_TriggerEvent;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Reports a current discontinuity only while the test is active and only for the I12
        /// trigger type, at most once per 100 ticks. For example, with a start at tick 5000, events
        /// before 6000 are dropped and an event at 6050 is sent, with the next one allowed after
        /// 6150.
        /// </summary>
        private void FastHandler_TriggerEvent(object sender, Peldetix.Device.Driver.DrabeDex.DRM.DRM_TriggerEvent e)
        {
            if (SendDisContinuityEvents && e.TriggerType == Peldetix.Device.Driver.DrabeDex.DRM.DRM_Trigger.I12_discontinuity)
            {
                // A SkipUntilTick of zero or less means no hold-off, so the first event is sent at
                // once.
                if (SkipUntilTick <= 0 || Environment.TickCount > SkipUntilTick)
                {
                    SendInfo(MAtosMessage.DataCurrentDisContinuity, TapController.Parameter.ActualTap, TapController.NextTap_.Item1);
                    SkipUntilTick = Environment.TickCount + 100; // next set possible at 100ms
                }
            }
        }





        /// <summary>
        /// Body of the control thread. It raises its priority during start-up and lowers it for the
        /// loop. Each pass runs the TR or WR status handler, the current state's Exec and the
        /// printer check, then sleeps 10 until TaskStop is set. The finally block closes the port
        /// even when the loop ends by an exception.
        /// </summary>
        private void ThreadDeviceHandler()
        {
            try
            {
                TaskPriority(true);
                SendInfo(DCMessage.Info, "Start DeviceControl");
                LogMessage("TrafoTable " + Transformer.Tables.VersionTable.ToString(3));

                // --- START Fully finite state machine
                ActState.Set(Status.Init);
                TaskPriority(false);
                do
                {
                    try
                    {
                        if (ActState.isTR())
                        {
                            MainStatusHandlerTR(!ActState.isError(), ActState.isTRReady(), out _);
                        }
                        else if (ActState.isWR())
                        {
                            MainStatusHandlerWR(!ActState.isError(), ActState.isWRReady(), out _);
                        }
                        else
                            MainStatusHandlerWR(!ActState.isError(), (ActState.isReady() || ActState.isErrorEmergency()), out _);

                        {//execute actual action
                            ActState.Major.Actual.Exec();
                        }

                        VirtualPrinter.GetInstance().CheckPrinter();
                    }
                    catch (ThreadAbortException)
                    {
                        SendInfo(DCMessage.Exception, "Thread aborted");
                        break;
                    }
                    catch (ExCept.ExcEmergenyPressed)
                    {
                        // An emergency switches off both power stages before the state change, so
                        // power is off before the measurement is stopped.
                        WRPower(WRPowerStates.Off);
                        TRPower(TRPowerStates.Off, false);
                        ActState.Set(Status.Error, Status.ErrEmergency);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcError ex)
                    {
                        WRPower(WRPowerStates.Off);
                        SendInfo(DCMessage.Exception, ex.ToString());
                        // A general ExcError also drops the queued command that was running, so it
                        // is not tried again on the next pass.
                        QueCmd.Next();
                        StopMeasurement();
                    }
                    catch (ExCept.ExcCommLost)
                    {
                        SendInfo(DCMessage.ExcCommLost);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcCalibAbort)
                    {
                        SendInfo(DCMessage.ExcNoCalib);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcResetMain)
                    {
                        SendInfo(MAtosMessage.ErrResetMain);
                        ActState.Set(Status.Init);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcResetTR)
                    {
                        SendInfo(MAtosMessage.ErrResetTR);
                        ActState.Set(Status.Init);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcOvercurrent)
                    {
                        SendInfo(DCMessage.ExcTROvercurrent);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcTestSetup ex)
                    {
                        ex.SendDrabeDexMessage(SendInfo);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcTestSetup2PS ex)
                    {
                        ex.SendDrabeDexMessage(SendInfo);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcPsocReboot ex)
                    {
                        SendInfo(DCMessage.Exception, ex.Message);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcProtect ex)
                    {
                        ActState.Set(Status.Error, Status.ErrProtect);
                        SendInfo(DCMessage.Exception, ex.Message);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcFATAL ex)
                    {
                        RaiseExceptionEvent(ex);
                        SendInfo(DCMessage.ExcFATAL);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcTestSetupHX ex)
                    {
                        ex.SendDrabeDexMessage(SendInfo);
                        StopMeasurement();
                    }
                    catch (ExCept.ExcPowerACLost ex)
                    {
                        ex.SendDrabeDexMessage(SendInfo);
                        StopMeasurement();
                    }
                    catch (ExCept ex)
                    {
                        ex.SendDrabeDexMessage(SendInfo);
                        StopMeasurement();
                    }
                    catch (Exception ex)
                    {
                        WRPower(WRPowerStates.Off);
                        StopMeasurement();
                        SendInfo(DCMessage.Exception, ex.Message);
                        RaiseExceptionEvent(ex);
                    }
                    Thread.Sleep(10);
                }
                while (!TaskStop);
                // -- END statemachine
            }
            finally
            {
                if (_Drv.SerPort.IsOpen)
                    _Drv.SerPort.Close();
                SendInfo(DCMessage.Info, "Thread stopped");
            }
        }

        /// <summary>
        /// True whenever a thread object is held, whether or not that thread is still alive.
        /// </summary>
        public bool isThreadRunning { get => _task is not null; }
        public string ThreadName { get => _task.Name; }

        public bool TaskStop
        {
            get
            {
                return _taskStop;
            }
            // Setting true sets the flag and then polls every 10, up to 201 times (about two
            // seconds), returning as soon as the thread has ended. If it is still alive, it is
            // marked as a background thread so that it does not keep the process running.
            set
            {
                _taskStop = value;
                if (value && _task is not null)
                {
                    int n = 200;
                    do
                    {
                        Thread.Sleep(10);
                        if (!_task.IsAlive)
                            return;
                    } while (n-- > 0);

                    _task.IsBackground = true;
                    Thread.Sleep(10);
                }
            }
        }
    }
}
