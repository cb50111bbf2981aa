/*
 * Runs the transformer measurement sequences: vector-group detection, magnetic balance, per-step
 * ratio, single measurements and impedance frequency sweeps. They drive the hardware through
 * MessenTR2_Generic or the NewParameter queue and report results through OnGotResult and SendInfo.
 * Every method here that sets the TRWorking substate restores TRReady in a finally block, after
 * raising the Go settings event and switching TR power off, so the device returns to idle even
 * when a step throws. The shared Stop flag is polled between steps to end a sequence early.
 * InitMessenTR wires the emergency and protection-sense flags so that a change stops a running
 * measurement.
 */
using System.Reactive.Linq;
using System.Threading;
using System;
using System.Numerics;
using ExCept = Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.Device.TransformerTable.MagneticBalance;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDeviceControl
    {
        /// <summary>
        /// Measures every candidate in the combination's KZS set and stores the detected vector
        /// group in trafo.TrafoKZ. Returns 1 on null input or when Stop ends the loop, in which
        /// case TrafoKZ is unchanged, and 0 after a completed detection.
        /// </summary>
        private int TR_DetectKennzahl(TrafoTR trafo, bool SkipStatusCheck = false)
        {
            if (trafo == null || trafo.MeasParameter == null) { return (1); }
            // Unless SkipStatusCheck is set, detection may only start from the TRReady substate.
            if (!SkipStatusCheck && !ActState.isSubState(Status.TR, Status.TRReady)) { throw new ExCept.ExcError(); }
            if (trafo.TrafoKZ.TrafoCombi.KZS is null) { throw new Exception("KZS not implemented"); }
            trafo.MeasParameter.MeasureTime = shrt;
            // The configured test voltage is saved and cleared while the setup is sent; it is then
            // applied per candidate through trOld.ExecCommand and restored in the finally block.
            var trOld = trafo.MeasParameter.TRTestVolt;
            trafo.MeasParameter.TRTestVolt = null;
            SetParameterTR(go, true);
            TRPowerOn(trafo.MeasParameter);
            // The measure parameters queue their commands into NewParameter, and SetAllParameter
            // sends everything queued so far.
            trafo.MeasParameter.EnqueueCommands(NewParameter);
            SetAllParameter();
            var Kzs = trafo.TrafoKZ.TrafoCombi.KZS;
            try
            {
                ActState.SetSubState(Status.TRWorking);
                var KennzahlTestSet = new KennzahlTestSet(Kzs);
                // A ratio measurement setup and the short measure time are queued and sent before
                // the loop, so every candidate is measured with the same setup.
                NewParameter.Enqueue(new TRMeasureSetup("KZ",WRMuxMeasureSetup.MuxTR_TR_Hhl,TRMeasureModeRel.Meas,TRMeasureMode.Ratio,mAtosMeasMode.T_Hhl));
                NewParameter.Enqueue(shrt);
                SetAllParameter();
                MainStatusHandlerTR(false, false, out _);
                foreach (var KZT in KennzahlTestSet.Kennzahlen)
                {
                    // Each candidate's H and X relays are set from the phase-A terminals of its
                    // primary and secondary windings.
                    new WRRelaisH(KZT.rc.PrimSec.Prim.Phase('A').Value).ExecCommand(WRRelais.RelInv.normal);
                    new WRRelaisX(KZT.rc.PrimSec.Sec.Phase('A').Value).ExecCommand(WRRelais.RelInv.normal);
                    SendInfo(DCMessage.Info, "KZ", $"{KZT.rc.PrimSec.Prim.Value}:{KZT.rc.PrimSec.Sec.Value},{KZT.rc.PrimSec.Prim.ToTermString()}:{KZT.rc.PrimSec.Sec.ToTermString()}");
                    RYI_Responds rys = trOld.ExecCommand();
                    Thread.Sleep(500);
                    GotResultTR grs = null;
                    // The inner loop polls until a result arrives, and it runs twice, so the first
                    // result after switching is discarded and the second one is evaluated together
                    // with its status.
                    for (int a = 0; a < 2; ++a)
                    {
                        do
                        {
                            rys = MainStatusHandlerTR(false, false, out grs);
                        } while (grs == null);
                    }
                    switch (rys.Code)
                    {
                        // Only status code 13 stores ratio, test current and angle on the
                        // candidate and switches power off; code 4 only waits 20 ms, and other
                        // codes report an error, so such candidates keep their previous values.
                        case 13:
                            KZT.Ratio = grs.Ratio_.Real;
                            KZT.Itest = grs.Itrms;
                            KZT.Angle = grs.Ratio_.Phase;
                            SendInfo(DCMessage.Debug, $"KZS(Ra,I):{KZT.Kennzahl}:{KZT.Ratio:F5},{KZT.Itest:F4},{KZT.rc.PrimSec.Prim.ToTermString()},{KZT.rc.PrimSec.Sec.ToTermString()}");
                            TRPower(TRPowerStates.Off, true);
                            break;
                        case 4:
                            Thread.Sleep(20);
                            break;
                        default:
                            SendInfo(DCMessage.ErrRespNotOk, "?m1", rys.Name);
                            break;
                    }
                    // Returning here still runs the finally block, so power, substate and test
                    // voltage are restored.
                    if (Stop) { return (1); }
                }
                // The vector group is chosen from the collected candidate values; the data message
                // is sent with the flag !vg.isUnk even when the group stays unknown.
                var vg = KennzahlTestSet.DetectKennzahl();
                SendInfo(MAtosMessage.DataKennzahl, !vg.isUnk, vg, new[] { vg });
                // A new combination object replaces the old one and keeps its TrafoCombi and D13
                // value.
                trafo.TrafoKZ = new TrafoCombinationsKZ(trafo.TrafoKZ.TrafoCombi, vg, trafo.TrafoKZ.D13);
            }
            finally
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                ActState.SetSubState(Status.TRReady);
                TRPower(TRPowerStates.Off, false);
                trafo.MeasParameter.TRTestVolt = trOld;
            }
            return (0);
        }
        /// <summary>
        /// Cycles the phase letters A→B→C→A; any other character throws NotImplementedException.
        /// </summary>
        private char NextPhase(char c)
        {
            switch (c)
            {
                case 'A': return ('B');
                case 'B': return ('C');
                case 'C': return ('A');
            }
            throw new NotImplementedException("unkn char");
        }
        private void SetOptimalGain(TrafoTR trafo)
        {
            // Picks the gain pair from the test voltage. For example, 60 V gives the first pair
            // and 30 V the second; exactly 54 V falls into the second pair and exactly 10 V into
            // the last.
            if (trafo.MeasParameter.TRTestVolt.Utest_V > 54)
            {
                trafo.MeasParameter.GainN = TRGainMode.Gain_N__2_;
                trafo.MeasParameter.GainX = TRGainMode.Gain_X0___;
            }
            else if (trafo.MeasParameter.TRTestVolt.Utest_V > 10)
            {
                trafo.MeasParameter.GainN = TRGainMode.Gain_N___3;
                trafo.MeasParameter.GainX = TRGainMode.Gain_X_1__;
            }
            else
            {
                trafo.MeasParameter.GainN = TRGainMode.Gain_N___4;
                trafo.MeasParameter.GainX = TRGainMode.Gain_X__2_;
            }
        }
        /// <summary>
        /// Repeats the high-impedance calibration when voltage or frequency have moved away from
        /// the values stored at the last calibration. Returns true only when a calibration
        /// measurement was started, and false when nothing is stored or nothing has changed.
        /// </summary>
        private bool CheckHiZCalib(TrafoTR trafo)
        {
            // A no-op sink, so calibration results are not forwarded to listeners.
            void dummySend(GotResult sss) { }
            if (HiZCaliParameter == null) { return (false); }
            // The voltage difference is rounded before the comparison. With a calibration at 100
            // V, 102.4 V rounds to a difference of 2 and is kept, while 103 V gives 3 and triggers
            // a new calibration. A frequency difference above 1000 Freq_mHz units also triggers
            // one.
            if (Math.Abs(Math.Round(HiZCaliParameter.U_at_cal - trafo.MeasParameter.TRTestVolt.Utest_V)) > 2 || Math.Abs(HiZCaliParameter.f_at_cal - trafo.MeasParameter.Freq.Freq.Freq_mHz) > 1000)
            {
                // The stored voltage and frequency are updated before measuring, and TRCalVec is
                // zeroed, so it stays zero if no result comes back.
                HiZCaliParameter.U_at_cal = trafo.MeasParameter.TRTestVolt.Utest_V;
                HiZCaliParameter.f_at_cal = trafo.MeasParameter.Freq.Freq.Freq_mHz;
                HiZCaliParameter.TRCalVec = Complex.Zero;
                var OrgV = trafo.MeasParameter.TRTestVolt;
                // Calibration runs at half the test voltage; the finally block puts the original
                // voltage object back.
                trafo.MeasParameter.TRTestVolt = new TRTestVoltage(OrgV.Utest_V * 0.5);
                try
                {
                    MessenTR2_Generic(trafo, Cal_HiZ_1212, new mAtosGoStep('A', NewSettingsButtonEventArgs.Buttoncontrol.None, NewSettingsButtonEventArgs.Buttoncontrol.None, false), out GotResultTR grTR, dummySend);
                    if (grTR != null) { HiZCaliParameter.TRCalVec = grTR.U2_U1; }
                }
                finally
                {
                    trafo.MeasParameter.TRTestVolt = OrgV;
                }
                return (true);
            }
            return (false);
        }
        /// <summary>
        /// Magnetic balance: for each Go step, a unity reference result is reported first, and then
        /// one or two ratio measurements are taken, depending on the primary terminal count.
        /// </summary>
        private void MessenTR_MagBal(TrafoTR trafo)
        {
            if (trafo?.MeasParameter?.GoParameter?.Steps == null) { return; }
            SetOptimalGain(trafo);
            try
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.None));
                var orgMess = trafo.MeasParameter.MeasureTime;
                TimeStartTR_ms = 0;
                ActState.SetSubState(Status.TRWorking);
                foreach (var step in trafo.MeasParameter.GoParameter.Steps)
                {
                    // Calibration is rechecked before each step because the test voltage or
                    // frequency may have changed since the last one.
                    CheckHiZCalib(trafo);
                    if (Stop) { break; }
                    // A synthetic result with U2_U1 = 1 is stored under "{Step}.{Step}" as the
                    // reference point for this step.
                    OnGotResult(new GotResultTR { ACMode = GotResultTR.eACMode.RatioMagBal, TrafoCombiKZ = trafo.TrafoKZ, Phase = $"{step.Step}.{step.Step}", MeasFlgs = new mAtosMeasurementFlgs { bStore = true }, U2_U1 = Complex.One, Urange = trafo.MeasParameter.TRTestVolt.Utest_V, Freq = trafo.MeasParameter.Freq.As_Hz() });
                    GotResultTR dummy;
                    // The measurement is labelled with the next phase. For example, cStep 'A'
                    // gives "{Step}.B".
                    var  go2 = new mAtosGoStep($"{step.Step}.{NextPhase(step.cStep)}", NewSettingsButtonEventArgs.Buttoncontrol.None, NewSettingsButtonEventArgs.Buttoncontrol.None);
                    ActualParameterTR.MeasureTime = orgMess;
                    var rel1 = RelaisCombination.GetRelaisCombinationTR(trafo.TrafoKZ, trafo.TrafoKZ.VG);
                    // rel2 uses the vector group advanced by one, and only the 4-terminal case
                    // measures with it.
                    var rel2 = RelaisCombination.GetRelaisCombinationTR(trafo.TrafoKZ, trafo.TrafoKZ.VG.IncBy(1));
                    var RelConf2 = TerminalNames.Actual.GetRelaisConfig(rel2.PrimSec.Phase(step.cStep), WS.Secondary, WS.Tertiary);
                    // With 3 terminals, one measurement is made and each result is re-emitted as a
                    // copy labelled with the step. With 4 terminals, a second measurement follows,
                    // labelled with the phase two ahead (for 'A', "A.C"). For other counts, only
                    // the reference result is reported.
                    switch (trafo.TrafoKZ.TrafoCombi.WindingCombi.TypPrim.Terminals)
                    {
                        case 3:
                            MessenTR2_Generic(trafo, rel1, go2, out dummy, r1 => { OnGotResult(r1); OnGotResult(new GotResultTR { Phase = step.Step, MeasFlgs = r1.MeasFlgs.Clone() }); });
                            break;
                        case 4:
                            MessenTR2_Generic(trafo, rel1, go2, out dummy, OnGotResult);
                            go2 = new mAtosGoStep($"{step.cStep}.{NextPhase(NextPhase(step.cStep))}", NewSettingsButtonEventArgs.Buttoncontrol.None, NewSettingsButtonEventArgs.Buttoncontrol.None);
                            if (Stop) { break; }
                            ActualParameterTR.MeasureTime = orgMess;
                            MessenTR2_Generic(trafo, rel2, go2, out dummy, OnGotResult);
                            break;

                    }
                    if (Stop) { break; }
                }
            }
            catch (Exception)
            {
                // The command queue is advanced before the exception is rethrown to the caller.
                QueCmd.Next();
                throw;
            }
            finally
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                TRPower(TRPowerStates.Off, false);
                ActState.SetSubState(Status.TRReady);
            }
        }
        /// <summary>
        /// Maps the base type chosen by MagBalance to a fixed balance combination, always with
        /// vector group V0 and d13 false. Unrecognised types fall back to the D12 combination.
        /// </summary>
        public static TrafoCombinationsKZ FindOptimalMagBalanceConfiguration(TrafoCombinations trafoCombination, VectorGroups vectorGroup, bool d13)
        {
            switch (MagBalance.FindOptimalMagBalanceConfiguration(trafoCombination, vectorGroup, d13))
            {
                case MagBalance.eMagBalBaseType.M3_D12: return (new TrafoCombinationsKZ(MagBalD12, VectorGroups.V0, false));
                case MagBalance.eMagBalBaseType.M3_D13: return (new TrafoCombinationsKZ(MagBalD13, VectorGroups.V0, false));
                case MagBalance.eMagBalBaseType.M4_10: return (new TrafoCombinationsKZ(MagBal4, VectorGroups.V0, false));
                case MagBalance.eMagBalBaseType.M3_Y: return (new TrafoCombinationsKZ(MagBalY, VectorGroups.V0, false));
                default: return (new TrafoCombinationsKZ(MagBalD12, VectorGroups.V0, false));
            }
        }
        /// <summary>
        /// Sets up flag subscriptions for TR measuring. Each call adds the handlers again.
        /// </summary>
        private void InitMessenTR()
        {
            MAtosFlgs.TR_ACSigRamp.AddEvent(delegate (object _, bool val) { bClrAverageRamp = val; });
            // The empty handler keeps the delegate non-null, so the direct EventNewSettings(this,
            // ...) calls in this class work when nothing else subscribes.
            EventNewSettings += (s, e) =>
            {
            };
            Flag_NoAdjustment = true;
            // The emergency flag stops a measurement only while the substate is TRWorking.
            MAtosFlgs.TR_Emergency_pressed.OnChangeSet += (s, e) => { if (ActState.isSubState(Status.TRWorking)) { StopMeasurement(); } };
            // The H and X protection-sense flags share one handler.
            MAtosFlgs.WR_ProtSenseH.OnChangeSet += TR_ProtSense_HL_OnChange;
            MAtosFlgs.WR_ProtSenseX.OnChangeSet += TR_ProtSense_HL_OnChange;
            TimeStartTR_ms = 0;
        }
        /// <summary>
        /// Reacts to any change of either protection-sense flag; the new value e is not evaluated.
        /// </summary>
        private void TR_ProtSense_HL_OnChange(object sender, bool e)
        {

            if (!ActState.isState(Status.TR)) { return; }
            // With protection disabled, both latched flags are cleared instead of stopping.
            if (DisableTRProtect) { MAtosFlgs.WR_ProtSenseH.ValueLatched = false; MAtosFlgs.WR_ProtSenseX.ValueLatched = false; return; }
            if (ActState.isAny(Status.TR, Status.TRReady, Status.TRWorking))
            {
                StopMeasurement();
            }
        }
        /// <summary>
        /// Dispatches by winding combination: 3P3P and Qmqm have their own routines, and all other
        /// combinations measure each Go step with the relay combination of the known vector group.
        /// </summary>
        private void MessenTR_ABC(TrafoTR trafo)
        {
            if (trafo?.MeasParameter?.GoParameter.Steps == null) { return; }
            try
            {
                var orgMess = trafo.MeasParameter.MeasureTime;
                TimeStartTR_ms = 0;
                ActState.SetSubState(Status.TRWorking);
                if (strWindingCombi.Equal(trafo.TrafoKZ.TrafoCombi.WindingCombi, strWindingCombi.Combi_3P3p)) { MessenTR2_3P3P(trafo, out _); }
                else if (strWindingCombi.Equal(trafo.TrafoKZ.TrafoCombi.WindingCombi, strWindingCombi.Combi_Qmqm)) { MessenTR2_Qmqm(trafo); }
                else
                {
                    // Generic measurements need a known vector group; run TR_DetectKennzahl first
                    // to obtain one.
                    if (trafo.TrafoKZ.VG == null || trafo.TrafoKZ.VG.isUnk) { throw new Exception("Vectorgroup unknown"); }
                    foreach (var go in trafo.MeasParameter.GoParameter.Steps)
                    {
                        ActualParameterTR.MeasureTime = orgMess;
                        var rel = RelaisCombination.GetRelaisCombinationTR(trafo.TrafoKZ, trafo.TrafoKZ.VG);
                        SetParameterTR(go, true);
                        MessenTR2_Generic(trafo, rel, go, out _);
                        if (Stop) { break; }
                        // Waits one second between steps.
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception)
            {
                QueCmd.Next();
                throw;
            }
            finally
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                // Parameters still queued after an early end or an exception are dropped, so they
                // are not sent with the next measurement.
                if (NewParameter.Count > 0) { NewParameter.Clear(); }
                TRPower(TRPowerStates.Off, false);
                mAtosMisc.WR_Unsafe_Auto.ExecCommand();
                ActState.SetSubState(Status.TRReady);
            }
        }
        /// <summary>
        /// Single measurement with no relay combination on step A; outside impedance mode, the Cont
        /// settings event and the Go_none parameters are applied first.
        /// </summary>
        private void MessenTR_LL(TrafoTR trafo)
        {
            try
            {
                ActState.SetSubState(Status.TRWorking);
                TimeStartTR_ms = 0;
                if (trafo.MeasParameter.TRMeasureSetup.TRMode.isImp) { MessenTR2_Generic(trafo, null, mAtosGoStep.Step_A, out _); return; }
                else
                {
                    EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Cont));
                    SetParameterTR(mAtosGoParameter.Go_none, true);
                    MessenTR2_Generic(trafo, null, mAtosGoStep.Step_A, out _);
                }
            }
            finally
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                TRPower(TRPowerStates.Off, false);
                // StopMeasurement is called on every exit, including normal completion.
                StopMeasurement();
                ActState.SetSubState(Status.TRReady);
            }
        }
        /// <summary>
        /// Impedance measurement per Go step, either at the first sweep frequency with overcurrent
        /// retries, or across all sweep frequencies with frequency-scaled voltage. The test voltage
        /// is restored after each step, while Freq keeps the last swept value.
        /// </summary>
        private void MessenImp_FrSweep(TrafoTR trafo)
        {
            try
            {
                ActState.SetSubState(Status.TRWorking);
                TimeStartTR_ms = 0;
                var meastime = trafo.MeasParameter.MeasureTime;
                foreach (var step in trafo.MeasParameter.GoParameter.Steps)
                {
                    // Measures once and returns true on overcurrent so the caller can retry with a
                    // lower factor. It multiplies the current TRTestVolt and then replaces it, so
                    // the factors compound.
                    bool Exec(double VoltFac)
                    {
                        // Only the first frequency in the sweep list is used here, with Tag 0.
                        var loopfreq = trafo.MeasParameter.FrequencySweep.Frequencies[0];
                        trafo.MeasParameter.Freq = new TRFrequency(loopfreq) { Tag = 0 };
                        ActualParameterTR.MeasureTime = meastime;
                        // The voltage factor is 1 from 50 upward, f/50 between 10 and 50, and 0.2
                        // below 10. For example, 25 gives 0.5.
                        var fac = (loopfreq >= 50d) ? (1d) : (loopfreq >= 10d) ? (loopfreq / 50d) : (0.2d);
                        var Voltage = trafo.MeasParameter.TRTestVolt.Utest_V * VoltFac * fac;
                        trafo.MeasParameter.TRTestVolt = new TRTestVoltage(Voltage);
                        var rel = RelaisCombination.GetRelaisCombinationSCI(trafo.TrafoKZ.TrafoCombi, trafo.TrafoKZ.VG, trafo.MeasParameter.TRMeasureSetup == TRMeasureSetup.Imp_H, trafo.TrafoKZ.D13);
                        SetParameterTR(step, true);
                        try
                        {
                            MessenTR2_Generic(trafo, rel, step, out _);
                        }
                        catch (ExCept.ExcOvercurrent)
                        {
                            LogMessage($"MessenImp_FrSweep() Ut{Voltage:F2}  Overcurrent Retry");
                            return (true);
                        }
                        return (false);
                    }
                    var orgVolt = trafo.MeasParameter.TRTestVolt;
                    if (trafo.MeasParameter.FrequencySweep.SweepDuringOn)
                    {
                        // Retries at 0.8 only after an overcurrent, and at 0.6 only after a second
                        // one. At 50 with 100 V, the attempts are 100, 80 and 48 V; at 25 they are
                        // 50, 20 and 6 V, because each factor applies to the voltage already set.
                        if (Exec(1.0d) && Exec(0.8d)) { Exec(0.6d); }
                        trafo.MeasParameter.TRTestVolt = orgVolt;
                        if (Stop) { break; }
                    }
                    else
                    {
                        var baseVoltage = trafo.MeasParameter.TRTestVolt.Utest_V;
                        for (int c = 0; c < trafo.MeasParameter.FrequencySweep.Frequencies.Count; c++)
                        {
                            var loopfreq = trafo.MeasParameter.FrequencySweep.Frequencies[c];
                            trafo.MeasParameter.Freq = new TRFrequency(loopfreq) { Tag = c };
                            // Voltage is scaled down below 50 and capped at the base value. For
                            // example, 100 V at 20 gives 40 V, and 100 V at 60 gives 100 V. An
                            // overcurrent here is not caught and ends the sweep.
                            trafo.MeasParameter.TRTestVolt = new TRTestVoltage(baseVoltage * Math.Min(1d, loopfreq / 50d));
                            ActualParameterTR.MeasureTime = meastime;
                            var rel = RelaisCombination.GetRelaisCombinationSCI(trafo.TrafoKZ.TrafoCombi, trafo.TrafoKZ.VG, trafo.MeasParameter.TRMeasureSetup == TRMeasureSetup.Imp_H, trafo.TrafoKZ.D13);
                            SetParameterTR(step, true);
                            MessenTR2_Generic(trafo, rel, step, out _);
                            if (Stop) { break; }
                        }
                        trafo.MeasParameter.TRTestVolt = orgVolt;
                        if (Stop) { break; }
                    }
                }
            }
            finally
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
                TRPower(TRPowerStates.Off, false);
                StopMeasurement();
                ActState.SetSubState(Status.TRReady);
                // Stop is cleared so the next sequence starts without a pending stop request.
                Stop = false;
            }
        }
        /// <summary>
        /// Derives a complex three-phase ratio from the two turns ratios measured with V1 and V11.
        /// For x = 2 and y = 1: or = 2, r = 2/√3 ≈ 1.1547, and aw = atan(−√3/3) = −30°, giving
        /// 1.1547∠−30°. Equal ratios give x∠0.
        /// </summary>
        public static Complex Calc_3P3P(GotResultTR R1, GotResultTR R11)
        {
            var x = R1.Turnsratio;
            var y = R11.Turnsratio;
            var or = x / y;
            var r = x / Math.Sqrt(1 + (or * or) - or);
            var aw = Math.Atan((1 - or) / (1 + or) * Math.Sqrt(3));
            // For negative ratio quotients, a negative angle is moved into the upper half-plane by
            // adding π.
            if ((or < 0) && (aw < 0)) { aw += Math.PI; }
            return new Complex(Math.Cos(aw), Math.Sin(aw)) * r;
        }
        /// <summary>
        /// Measures each Go step twice, with V1 and then V11 relay combinations on a generic
        /// combination, and reports their combined three-phase result. lastresult holds the
        /// combined result from the final step, or stays null when none was produced.
        /// </summary>
        private void MessenTR2_3P3P(TrafoTR trafo, out GotResultTR lastresult)
        {
            var Angle = trafo.MeasParameter.PhaseDisplacement ?? new TRPhaseDisplacement(0);
            // A local TrafoTR with the generic combination is used so the caller's TrafoKZ is not
            // changed; MeasParameter is shared, not replaced.
            trafo = new TrafoTR
            {
                MeasParameter = trafo.MeasParameter,
                TrafoKZ = new TrafoCombinationsKZ(Gen_Combi_TrafoGen, null, false)
            };
            lastresult = null;
            foreach (var step in trafo.MeasParameter.GoParameter.Steps)
            {
                OnGotResult(GotResultTR.GotResultTRClear(step.Step + "*"));
                if (Stop) { break; }
                trafo.TrafoKZ = new TrafoCombinationsKZ(trafo.TrafoKZ.TrafoCombi, VectorGroups.V1, false);
                var rel = RelaisCombination.GetRelaisCombinationTR(trafo.TrafoKZ, trafo.TrafoKZ.VG);
                // R1 is the out result of this first measurement and is read later by the V11
                // callback. Each raw result is hidden and re-emitted as a step-labelled copy with
                // bLast cleared.
                MessenTR2_Generic(trafo, rel, new mAtosGoStep($"{step.Step}.1", NewSettingsButtonEventArgs.Buttoncontrol.None, NewSettingsButtonEventArgs.Buttoncontrol.None), out GotResultTR R1, r1 =>
                {
                    var stepclone = new GotResultTR { Phase = step.Step, MeasFlgs = r1.MeasFlgs.Clone() };
                    stepclone.MeasFlgs.bLast = false;
                    r1.MeasFlgs.bShow = false;
                    OnGotResult(r1);
                    OnGotResult( stepclone);
                });
                if (Stop) { break; }
                trafo.TrafoKZ = new TrafoCombinationsKZ(trafo.TrafoKZ.TrafoCombi, VectorGroups.V11, false);
                rel = RelaisCombination.GetRelaisCombinationTR(trafo.TrafoKZ, trafo.TrafoKZ.VG);
                GotResultTR tempResult = null;
                MessenTR2_Generic(trafo, rel, new mAtosGoStep($"{step.Step}.2", NewSettingsButtonEventArgs.Buttoncontrol.None, NewSettingsButtonEventArgs.Buttoncontrol.None), out GotResultTR R11, r11 =>
                  {
                      // Clear and first results carry no usable ratio and are skipped.
                      if (r11.MeasFlgs.bClear || r11.MeasFlgs.bFirst) { return; }
                      var res3P = Calc_3P3P(R1, r11);
                      var result = GotResultTR.Average(R1, r11);
                      result.Ratio3Ph = true;
                      result.Freq = R1.Freq;
                      result.MeasFlgs = new mAtosMeasurementFlgs(r11.MeasFlgs);
                      // The result is inverted, rotated by the configured phase displacement and
                      // conjugated. For example, 1.1547∠−30° with zero displacement becomes
                      // 0.866∠30° after inversion and 0.866∠−30° after conjugation.
                      var op = 1 / res3P;
                      var of = Complex.FromPolarCoordinates(1, Angle.Angle_rad);
                      op *= of;
                      result.U2_U1 = new Complex(op.Real, -op.Imaginary);
                      result.Phase = step.Step;
                      result.Relais = string.Empty;
                      r11.MeasFlgs.bShow = false;
                      OnGotResult(r11);
                      OnGotResult( result);
                      tempResult = result;
                  });
                // If Stop breaks out before the V11 measurement, lastresult keeps the previous
                // step's value.
                lastresult = tempResult;
            }
        }
        /// <summary>
        /// Set to true by InitMessenTR.
        /// </summary>
        public bool Flag_NoAdjustment { get; set; }
        private void AdjustVoltage()
        {
        }
        private void RestartAdjust()
        {
        }
        /// <summary>
        /// Each assignment sends a NewSettingsAllowed message, even when the value is unchanged.
        /// </summary>
        public bool NewSettingsAllowed
        {
            get => _NewSettingsAllowed;
            set
            {
                _NewSettingsAllowed = value;
                SendInfo( MAtosMessage.NewSettingsAllowed, value);
            }
        }
    }
}
