/*
 * Applies parameter commands to the TR and WR channels and polls both channels' status in the main
 * cycle. SetParameterTR and SetParameterWR choose a branch by the command's runtime type.
 * Depending on the branch, a command is executed, stored in ActualParameterTR or
 * ActualParameterWR, both, or neither. Measurement-time commands also update the measurement
 * control and raise a button event, and every handled command then raises EventNewSettings.
 * InitEvents creates the error counters and flag handlers, and the two main status handlers poll
 * status on the Takt100ms and Takt1s ticks before running the queued async and sync commands.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using System;
using Peldetix.Device.Driver.Lib.Misc;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        #region Execute-Commands

        // wenn ein Parameter auf dem TR wirksam gesetzt wird, ändert sich GoStep und damit GoCaption
        // wenn der Setup-Mode aktiv ist, ist nur set.GoCaptionText gültig 
        private bool SetParameterTR(mATOSCommand trp, bool ThrowEx = true)
        {
            // A null command counts as success and raises no event.
            if (trp == null) return true;
            switch (trp)
            {
                // The stored test voltage, if any, is executed again after the new frequency has
                // been executed and stored.
                case TRFrequency f: f.ExecCommand(); ActualParameterTR.Freq = f;    
                    ActualParameterTR.TRTestVolt?.ExecCommand();

                    break;
                case TRTestVoltage v: v.ExecCommand(); ActualParameterTR.TRTestVolt = v; break;
                case TRGainModeI i: i.ExecCommand(); ActualParameterTR.GainI = i; 
                    break;
                case TRGainModeN n: n.ExecCommand(); ActualParameterTR.GainN = n; 
                    break;
                case TRGainModeX x: x.ExecCommand(); ActualParameterTR.GainX = x; 
                    break;
                case TRMeasureSetup ms: ms.ExecCommand(); ActualParameterTR.TRMeasureSetup = ms; 
                    break;
                case TRMeasureSingle ms:
                    // The single command is stored without being executed, and
                    // TRMeasureTime.ReInit runs before the ShowButtonAtStart event, which goes out
                    // ahead of the generic NewSettingsEventArgs at the end.
                    ActualParameterTR.MeasureTime = ms; TRMeasureTime.ReInit(); EventNewSettings?.Invoke(this,new NewSettingsButtonEventArgs(ActualParameterTR.GoStep.ShowButtonAtStart));

                    break;
                case TRMeasureSingleCont mc:  // erst aus Single-Mode in Cont
                    // The current MeasureTime is cast to TRMeasureTime, so it must be one. When
                    // any ready state is active, nothing changes, but the generic event below
                    // still fires. Unlike TRMeasureCont, no ReInit is done here.
                    if (!ActState.isAnyReady())     // TR geht vor WR Immer in Ready!!!
                    {
                        var msc = new TRMeasureCont((TRMeasureTime)ActualParameterTR.MeasureTime);
                        ActualParameterTR.MeasureTime = msc;
                        EventNewSettings?.Invoke(this, new NewSettingsButtonEventArgs(ActualParameterTR.GoStep.ShowButtonAtNext));
                    }

                    break;
                case TRMeasureCont mc:  // direkt aus AutoReady
                    ActualParameterTR.MeasureTime = mc; TRMeasureTime.ReInit(); EventNewSettings?.Invoke(this, new NewSettingsButtonEventArgs(ActualParameterTR.GoStep.ShowButtonAtNext));
                    break;
                // A fresh TRMeasureNext is stored instead of the passed instance, with no ReInit
                // and no button event.
                case TRMeasureNext mn: ActualParameterTR.MeasureTime = new TRMeasureNext();  // kommt vom GAutoStabEnd
                    break;
                // Switch cases are tried in order, so a command matching one of the measure-time
                // cases above never reaches this general case.
                case TRMeasureTime mt:                                                       // von der Nachlaufzeit
                    // eMeasMode.NoChange, einfach altes mode übernehmen und nur den neuen Zeitpunkt reinschreiben
                    if (mt.Mode == TRMeasureTime.eMeasMode.NoChange) 
                        mt = new TRMeasureTime(((TRMeasureTime)ActualParameterTR.MeasureTime).Mode, mt);
                    ActualParameterTR.MeasureTime = mt; TRMeasureTime.ReInit();
                    // Only Cont and Single raise a button event: Cont shows the button at next,
                    // Single at start. Any other mode raises only the generic event.
                    switch (mt.Mode)
                    {
                        case TRMeasureTime.eMeasMode.Cont: EventNewSettings?.Invoke(this, new NewSettingsButtonEventArgs(ActualParameterTR.GoStep.ShowButtonAtNext)); break;
                        case TRMeasureTime.eMeasMode.Single: EventNewSettings?.Invoke(this, new NewSettingsButtonEventArgs(ActualParameterTR.GoStep.ShowButtonAtStart)); break;
                    }
                    break;
                case TRNorInvMode ni: ni.ExecCommand(); ActualParameterTR.TRNorInv = ni;
                    break;
                // This writes into the stored measure setup, so TRMeasureSetup must already be
                // set, for example by an earlier TRMeasureSetup command.
                case mAtosMeasMode mm: mm.ExecCommand(); ActualParameterTR.TRMeasureSetup.mAtosMode = mm; 
                    break;
                case mAtosGoStep gs: ActualParameterTR.GoStep = gs; 
                    break;
                case mAtosGoParameter gp: ActualParameterTR.GoParameter = gp;
                    break;
                case mAtosCaption ct: ActualParameterTR.Caption = ct;
                    break;
                case TRTestUt TrUt: TrUt.ExecCommand();    // cal
                    break;
                case WRTempCalc tc: ActualParameterTR.TempCalc = tc;
                    break;
                // Read-only commands return true before the NewSettings event, so listeners are
                // not notified.
                case TRTestFreq: case TRTPFilter: case TRGainMode: case TRMeasureMode: case TRMeasureModeRel:     // nur Lesen
                    return true;
                case WRRelByName wr: wr.ExecCommand(); break;   // nur Changeover für Ratios
                case mATOSWait w: w.ExecCommand();
                    break;
                // With ThrowEx false, an unknown command returns false and raises no event.
                default:
                    if (ThrowEx)
                        throw new ArgumentOutOfRangeException($"Command {trp.Caption} not handled ");
                    else
                        return false;
            }
            // Every handled command except the read-only ones reaches this point, after any button
            // event raised in its case.
            EventNewSettings?.Invoke(this, new NewSettingsEventArgs(trp));
            return true;
        }


        /// <summary>
        /// Follows the same pattern as SetParameterTR: null returns true, read-only commands are
        /// absent, and unknown types throw or return false depending on ThrowEx.
        /// </summary>
        public  bool SetParameterWR(mATOSCommand wrp, bool ThrowEx = true)
        {
            if (wrp == null) return true;
            switch (wrp)
            {
                // Nameplate and tap changer go to their own members, not ActualParameterWR, and
                // are not executed.
                case mAtosNameplate nm: Nameplate = nm; break;
                case mAtosTapChanger tc: TapChanger = tc; break;
                case WRPSTestCurrent_H ih: ih.ExecCommand(); ActualParameterWR.ItestH = ih; break;
                case WRPSTestCurrent_L il: il.ExecCommand(); ActualParameterWR.ItestL = il; 
                    break;
                case WRPS_H ph: ph.ExecCommand(); ActualParameterWR.PSH = ph; 
                    break;
                case WRPS_L pl: pl.ExecCommand(); ActualParameterWR.PSL = pl; 
                    break;
                case WRPSUtest_H vh: vh.ExecCommand(); ActualParameterWR.UtestH = vh; 
                    break;
                case WRPSUtest_L vl: vl.ExecCommand(); ActualParameterWR.UtestL = vl; 
                    break;
                case WRMuxMeasureSetup ms: ms.ExecCommand();                   // kein Speichern; setzt nur UU_Stap, IU_Stap
                    break;      
                case WRUU1Gain u1: u1.ExecCommand(); ActualParameterWR.UU1Gain = u1;
                    break;
                case WRUU2Gain u2: u2.ExecCommand(); ActualParameterWR.UU2Gain = u2;
                    break;
                // The IU gains are executed but not kept in ActualParameterWR.
                case WRIUGainH ih: ih.ExecCommand();
                    break;
                case WRIUGainL il: il.ExecCommand();
                    break;
                case mAtosGoStep gs: ActualParameterWR.GoStep = gs;
                    break;
                // Only the H supply takes a DU value. For any other PS the case breaks without
                // storing or executing, yet the method still raises the event and returns true.
                // The value is stored in PSH before execution, so PSH must be set.
                case WRPSDU du: if (du.PS != 'H') break; ActualParameterWR.PSH.DU = du; du.ExecCommand(); break;
                // Each measure-time case that stores a time also passes it to
                // WRMeasCtr.SetTimeStab, so the measurement control uses the same timing as the
                // stored parameter.
                case WRMeasureSingle ms: ms.ExecCommand(); ActualParameterWR.MeasureTime = ms; WRMeasCtr.SetTimeStab(ms); SendButton(ActualParameterWR.GoStep.ShowButtonAtStart);
                    break;

                case WRMeasureSingleCont mc:
                    // During an interval measurement, the stored interval is kept, and only the
                    // controller is switched to continuous mode with the next button.
                    if (ActualParameterWR.MeasureTime is WRMeasureIntervall) { WRMeasCtr.ModeCont = true; SendButton(ActualParameterWR.GoStep.ShowButtonAtNext); break; }

                    // Otherwise, and only while no ready state is active, the current
                    // WRMeasureTime is wrapped in a WRMeasureCont, stored and handed to the
                    // controller. The new object is not executed.
                    if (!ActState.isAnyReady()) { WRMeasureCont msc = new WRMeasureCont((WRMeasureTime)ActualParameterWR.MeasureTime); ActualParameterWR.MeasureTime = msc; WRMeasCtr.SetTimeStab(msc); SendButton(ActualParameterWR.GoStep.ShowButtonAtNext); WRMeasCtr.ModeCont = true; }
                    break;

                case WRMeasureNext _:
                    // During an interval measurement, "next" only sets NextTap on the controller.
                    // Otherwise the current time is replaced by a WRMeasureNext built from it,
                    // with no button event.
                    if (ActualParameterWR.MeasureTime is WRMeasureIntervall) { WRMeasCtr.NextTap = true; break; }
                    WRMeasureNext msn = new WRMeasureNext((WRMeasureTime)ActualParameterWR.MeasureTime); ActualParameterWR.MeasureTime = msn; WRMeasCtr.SetTimeStab(msn);
                    break;

                case WRMeasureCont mc:
                    mc.ExecCommand(); ActualParameterWR.MeasureTime = mc; WRMeasCtr.SetTimeStab(mc); SendButton(ActualParameterWR.GoStep.ShowButtonAtNext); 
                    break;
                case WRMeasureIntervall mi:
                    mi.ExecCommand(); ActualParameterWR.MeasureTime = mi; WRMeasCtr.SetTimeStab(mi); 
                    // The button depends on the interval's mode: single shows it at start,
                    // otherwise at next.
                    SendButton(mi.isModeSingle ? ActualParameterWR.GoStep.ShowButtonAtStart : ActualParameterWR.GoStep.ShowButtonAtNext);
                    break;

                case mAtosMeasMode mm: mm.ExecCommand(); ActualParameterWR.MeasMode = mm; 
                    break;
                // The inversion flag becomes the RelInv value passed to the relay: true gives
                // (RelInv)1, false gives (RelInv)0. Relay X below uses the same mapping.
                case WRRelaisH rp: rp.ExecCommand((WRRelais.RelInv)(WRTrafoMagOptimizer.RelaisInvers.Value ? 1 : 0)); ActualParameterWR.RelH = rp; 
                    break;
                case WRRelaisX rx: rx.ExecCommand((WRRelais.RelInv)(WRTrafoMagOptimizer.RelaisInvers.Value ? 1 : 0)); ActualParameterWR.RelX = rx; 
                    break;
                case WRRelByName rn: rn.ExecCommand(); ActualParameterWR.RelaysByName = rn; 
                    break;
                case mAtosGoParameter gp: ActualParameterWR.GoParameter = gp;
                    break;
                case mAtosCaption ct: ActualParameterWR.Caption = ct;
                    break;
                case TRTestUt UtTest: UtTest.ExecCommand();   // cal 2.kanaal
                    break;
                case WRMeasIntervall xx: xx.ExecCommand();
                    break;
                // The assistant is passed to SetTimeStab with no time, and the controller is
                // restarted afterwards so it runs with the new settings.
                case WRStabilityAssistant sa: ActualParameterWR.StabilityAssistant = sa; WRMeasCtr.SetTimeStab(null,sa); WRMeasCtr.Restart(); 
                    break;
                case WRTempCalc tc: ActualParameterWR.TempCalc = tc; 
                    break;
                case WRConverterBase_H hc: ActualParameterWR.ConverterH = hc; 
                    break;
                case WRConverterBase_L lc: ActualParameterWR.ConverterL = lc; 
                    break;
                case mATOSWait w: w.ExecCommand();
                    break;
                case WRTPFilter tp: tp.ExecCommand(); ActualParameterWR.TPFilter = tp;
                    break;
                case WRUUAutoInvert ai: ai.ExecCommand(); ActualParameterWR.UuAutoInvert = ai;
                    break;
                case WRTimeOffset to: ActualParameterWR.TimeOffset = to;
                    break;
                // The diode command is executed first, then stored under PSH when PS is 'H' and
                // under PSL for any other value.
                case WRPSDiode qp: qp.ExecCommand(); if (qp.PS == 'H') { ActualParameterWR.PSH.Diode = qp; break; }
                    ActualParameterWR.PSL.Diode = qp; break;
                case WRPSTestVoltageH vh: vh.ExecCommand(); break;
                case WRPSTestVoltageL vl: vl.ExecCommand(); break;
                default:
                    if (ThrowEx)
                        throw new ArgumentOutOfRangeException($"Command {wrp.Caption} not handled ");
                    else
                        return false;
            }
            EventNewSettings?.Invoke(this,new NewSettingsEventArgs(wrp));
            return true;
        }

        #endregion

        #region Init

        private void InitEvents()
        {
            // The callback gets a bool, and only true switches the state to Error together with
            // the channel's no-communication status. The TR counter below does the same with the
            // TR status.
            WRErrCnt = new ErrorCounter(5, 2000, b => { if (b) ActState.Set(Status.Error, Status.ErrWRNoCom); });
            TRErrCnt = new ErrorCounter(5, 2000,b => { if (b) ActState.Set(Status.Error, Status.ErrTRNoCom); });

            // Both counters are reset as soon as they are created.
            WRErrCnt.ResetError(); TRErrCnt.ResetError();

            // Each call of InitEvents adds one more handler to these events. When the flag value
            // carries a TRM message, the name is passed only if that message's text is empty.
            BoolFlag.OnChangeDefault += (bf, val) =>
            {
                if (val.TRM != null) SendInfo(val.TRM, string.IsNullOrEmpty(val.TRM.Text) ? val.Name : "", val.Text);
            };

            // Outside the Init state, a set WR_POR flag throws ExcResetMain out of the handler to
            // whoever set the flag. During Init it is only reported as info.
            MAtosFlgs.WR_POR.OnChangeSet += (bf, val) => 
            { 
                if (!ActState.isInit()) throw new ExCept.ExcResetMain();
                SendInfo(DCMessage.Info, MAtosMessage.ErrResetMain.Text);
            }; // Reset Main


            // Same rule for the TR reset flag, with ExcResetTR.
            MAtosFlgs.TR_POR.OnChangeSet += (bf, val) => 
            { 
                if (!ActState.isInit()) throw new ExCept.ExcResetTR();
                SendInfo(DCMessage.Info, MAtosMessage.ErrResetTR.Text);
            }; // Reset TR


            // Same rule for the fatal flag, with ExcFATAL. The info text comes from DCMessage
            // rather than MAtosMessage.
            MAtosFlgs.WR_Fatal.OnChangeSet += (bf, val) => 
            { 
                if (!ActState.isInit()) throw new ExCept.ExcFATAL();
                SendInfo(DCMessage.Info, DCMessage.ExcFATAL.Text);
            }; // Fatal WR
        }


        #endregion


        #region MainStatusHandler

        private SyncCommand.SyncAnswer ExecSyncCmd(string cmd)
        {
            // The driver call gets a 100 and two false flags. The answer text comes back through
            // msg.
            var res = _Drv.ExecCmd(cmd, out var msg, 100, false, false);
            // A failed result is reported as error info, but the answer is still returned with the
            // result, message and command, so callers must check it themselves.
            if (res.IsNotOk())
                SendInfo(DCMessage.Error, $"Cmd {cmd} failed ({res})");
            return new SyncCommand.SyncAnswer(res, msg, cmd);
        }


        // wird im Main-Takt aufgerufen Sendet bei Konfiguration: 1000ms: alls zyklischen Messages 00,01,08 und TR,FAN - 2*100ms: 01+08-Status 
        // SendExceptions darf nur True sein, wenn MiniWin auf Stat.Init ist
        // die Zeit geht nur für zyklische 08 und 01 Messages drauf
        private RYI_Responds MainStatusHandlerWR(bool SendExceptions, bool SuppressLog, out GotResultWR res)
        {
            res = null;
            // Log suppression limits the WR handler to Takt100ms ticks. Without it, the WR main
            // status is polled on every call.
            if (SuppressLog && !Takt100ms.IsTakt()) return RYI_Responds.cRYI_NoResult;
            // die Funktion wird vorher nicht synchronisiert, das TR Status-Flags korrekt sind und die Statusdauer stimm, läuft der Status schräg!!
            var State = StatusHandler_WR_MAIN(SuppressLog, out res); // bis hier 13-15ms
            // The once-per-second block polls the TR main status with logging always suppressed,
            // whatever SuppressLog is.
            if (Takt1s.IsTakt())                                    // einmal Pro Sekunde den TR-Status, Fan, Fett usw
            {
                StatusHandler_WR_FAN(SuppressLog);          // 15ms
                StatusHandler_TR_MAIN(SendExceptions, true);      // 15ms
            }
            // Queued commands run only after the status polls, first the async queue and then the
            // sync queue. The returned state is that of the WR main status.
            AsyncCommand.ExecCommand();
            SyncCommand.ExecSyncCommand();

            return State;
        }

        // wird im Main-Takt aufgerufen 
        // SendExceptions darf nur True sein, wenn MiniWin auf Stat.Init ist
        // 01+08+WR,FAN 1000ms im Main-Takt = 1*100ms+1000ms
        // ohne WR,FAN 1000ms im Main-Takt = 1*200ms+1000ms
        // ohne WR, ohne 08 1000ms im Main-Takt = 1*200ms
        // die Zeit geht nur für zyklische 08 und 01 Messages drauf. WR,TR und andere nur einmal//Sekunde
        private RYI_Responds MainStatusHandlerTR(bool SendExceptions, bool SuppressLog, out GotResultTR resTR)
        {
            resTR = null;

            // Unlike the WR handler, this one always waits for a Takt100ms tick and returns
            // cRYI_NoResult in between.
            if (!Takt100ms.IsTakt()) return RYI_Responds.cRYI_NoResult;
            
            StatusHandler_TR_MAIN(SendExceptions, SuppressLog);

            // TR main status is read before the results. Then the WR main status is polled and its
            // result discarded, only to keep the WR side in step with the TR.
            var State = StatusHandler_TR_Res(SuppressLog, out resTR);     // dauert nun 10(50iger Komplette)bis 45ms (85er Partiellen) - mit Werten 1-7ms 
            StatusHandler_WR_MAIN(SuppressLog, out _);                   // nur für die Synchronisation zum TR

            if (Takt1s.IsTakt()) StatusHandler_WR_FAN(SuppressLog);   // einmal Pro Sekunde den WR-Fan

            // As in the WR handler, the queues run after polling, async before sync. The state
            // from the TR results is returned.
            AsyncCommand.ExecCommand();
            SyncCommand.ExecSyncCommand();

            return State;
        }

        #endregion

      
    }

}
