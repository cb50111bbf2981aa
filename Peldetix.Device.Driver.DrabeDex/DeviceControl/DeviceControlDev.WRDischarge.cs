/*
 * Drives the discharge and measurement steps by sending command objects to power supplies, relays
 * and protection circuits and by polling device results in a state machine held in the shared
 * field wrMeasState. WRDischarge first picks a start state and issues the opening commands from
 * TrafoMag and the measurement kind. It then loops on MainStatusHandlerWR, advancing states on
 * counted results and device flags, and reports each valid result through the callback until bEnd
 * is set. Around it, StartMeasure sets sampling parameters, MessenWR_LL wraps a generic run with a
 * guaranteed power-off, two checks throw when required supplies are off, and CalcRelaisSettings
 * picks relay codes per measure mode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reactive;
using System.Threading;

using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using static Peldetix.Device.Driver.DrabeDex.Devices.mAtosMeasMode;

using Peldetix.Device.TransformerTable.Transformer;
using System.Security.Cryptography;

#nullable enable

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        /// <summary>
        /// Sets the sample time, then reads the report rate back from ActualParameterWR rather than
        /// from measpara, so WRMeasCtr.dT_ms follows the applied parameter. It then asks for the
        /// Ups max result and sets the next state last.
        /// </summary>
        void StartMeasure(WRMeasureParameter measpara, WrMeasState nextState)
        {
            SetParameterWR(measpara.MeasureTime.RX_SmplTime, true);
            WRMeasCtr.dT_ms = ActualParameterWR.MeasureTime.RX_SmplTime.RX_ReportRate;
            mAtosUpsmax.WR_Ups_max.AskResult();
            wrMeasState = nextState;
        }
        /// <summary>
        /// Runs in two phases. A switch sends the first discharge commands and sets wrMeasState. A
        /// blocking loop then advances that state on each valid result until bEnd. In Trafo_H and
        /// Trafo_X, a wrmeas other than WR or Demag leaves wrMeasState as it was.
        /// </summary>
        void WRDischarge(WRMeas wrmeas, TrafoWR trafo, Action<GotResultWR>? ongotresult, string sPhase, GotResultWR? FinalResult)
        {
            // Per-state counter of Ok results that carry values, not of elapsed time. Each state
            // transition resets it, or sets it to -1 where a later state needs one extra step.
            int k = 0;
            // Milliseconds of timeouts since the last Ok result with values, built up in 20 ms
            // steps.
            int nTimeOut = 0;
            bool bEnd = false;

            LogMessage("MessenWR2_ABC() Discharge");
            switch (ActualParameterWR.MeasMode.TrafoMag)
            {
                // With nothing magnetised, no commands are sent and the loop starts straight in
                // the wait-for-safe state.
                case eTrafoMag.Nothing:
                    wrMeasState = WrMeasState.DischargePS1;
                    break;

                case eTrafoMag.Trafo_H:
                    switch (wrmeas)
                    {
                        // Sets both sides' DU to High and their test currents to zero, then waits
                        // for a safe reading in DischargePS1.
                        case WRMeas.WR:
                            WRPSDU.PSH_DU_High.ExecCommand();
                            WRPSDU.PSL_DU_High.ExecCommand();
                            WRPSTestCurrent_H.Zero.ExecCommand();
                            WRPSTestCurrent_L.Zero.ExecCommand();
                            wrMeasState = WrMeasState.DischargePS1;
                            break;
                        case WRMeas.Demag:
                            // UsePSL chooses which side gets the configured DischargeDUVolt limit,
                            // while the other keeps its preset Umax. For example, UsePSL true
                            // gives H the PSH preset and L the DischargeDUVolt value.
                            if (demagData.Settings.UsePSL)
                            {
                                WRPSDUUmaxH.PSH_DU_Umax.ExecCommand();
                                new WRPSDUUmaxL(demagData.Settings.DischargeDUVolt).ExecCommand();
                            }
                            else
                            {
                                new WRPSDUUmaxH(demagData.Settings.DischargeDUVolt).ExecCommand();
                                WRPSDUUmaxL.PSL_DU_Umax.ExecCommand();
                            }
                            WRPSDU.PSH_DU_High.ExecCommand();
                            WRPSDU.PSL_DU_High.ExecCommand();
                            WRPSTestCurrent_H.Zero.ExecCommand();
                            WRPSTestCurrent_L.Zero.ExecCommand();
                            // The ramp-down state waits until both ramp flags have cleared before
                            // powering off.
                            wrMeasState = WrMeasState.DischargePS1_DemagRampDown;
                            LogMessage("DischargePS1_DemagRampDown:");
                           break;
                    }
                    break;

                case eTrafoMag.Trafo_X:
                    switch (wrmeas)
                    {
                        case WRMeas.WR:
                            // If WR_I1valid is set, both sides discharge as in Trafo_H. Otherwise
                            // the L side gets a smooth discharge in DischargePS2 and only the H
                            // side is commanded here.
                            if (ActualParameterWR.MeasMode.WR_I1valid)
                            {
                                WRPSDU.PSH_DU_High.ExecCommand();
                                WRPSDU.PSL_DU_High.ExecCommand();

                                WRPSTestCurrent_H.Zero.ExecCommand();
                                WRPSTestCurrent_L.Zero.ExecCommand();
                                wrMeasState = WrMeasState.DischargePS1;
                                LogMessage("MessenWR2_ABC() Trafo_X PSH DischargePS1");
                            }
                            else
                            {
                                // Seeds SmoothDischarge with the L channel status, the current
                                // result and the final CHR_2 resistance. A null is passed when
                                // FinalResult is null.
                                SmoothDischarge.Init(ResultStatus.Status['L'], ResultWRact, 'L', eTrafoMag.Trafo_X, FinalResult?.CHR_2.R);
                                WRPSDU.PSH_DU_High.ExecCommand();
                                WRPSTestCurrent_H.Zero.ExecCommand();
                                wrMeasState = WrMeasState.DischargePS2;
                                LogMessage("MessenWR2_ABC() Trafo_X PSL DischargePS2");
                           }
                            break;
                        case WRMeas.Demag:
                            if (demagData.Settings.UsePSL)
                            {
                                WRPSDUUmaxH.PSH_DU_Umax.ExecCommand();
                                new WRPSDUUmaxL(demagData.Settings.DischargeDUVolt).ExecCommand();
                            }
                            else
                            {
                                new WRPSDUUmaxH(demagData.Settings.DischargeDUVolt).ExecCommand();
                                WRPSDUUmaxL.PSL_DU_Umax.ExecCommand();
                            }
                            WRPSDU.PSH_DU_High.ExecCommand();
                            WRPSDU.PSL_DU_High.ExecCommand();
                            WRPSTestCurrent_H.Zero.ExecCommand();
                            WRPSTestCurrent_L.Zero.ExecCommand();
                            wrMeasState = WrMeasState.DischargePS1_DemagRampDown;
                            break;
                    }
                    break;

                case eTrafoMag.Trafo_HX:
                    // Trafo_HX always uses the smooth L-side discharge, whatever wrmeas is. H gets
                    // its preset Umax, then Ups 0 and automatic DU.
                    SmoothDischarge.Init(ResultStatus.Status['L'], ResultWRact, 'L', eTrafoMag.Trafo_HX, FinalResult?.CHR_2.R);
                    WRPSDUUmaxH.PSH_DU_Umax.ExecCommand();
                    new WRPSDUUmaxH("Ups", 0).ExecCommand();
                    WRPSDU.PSH_DU_Auto.ExecCommand();
                    wrMeasState = WrMeasState.DischargePS2;
                    LogMessage("MessenWR2_ABC() Trafo_HX DischargePS2");
                   break;

                default:
                    // An unknown TrafoMag throws before any polling takes place.
                    throw new ArgumentOutOfRangeException();
            }

            do
            {
                // One status poll per pass. Res is null unless the response carried values.
                RYI_Responds responseType = MainStatusHandlerWR(true, false, out GotResultWR? Res);
                RelSettings?.applySettings(Res);

                switch (responseType.Code)
                {
                    case RYI_ResponseCode.Timeout:
                        // Each timeout adds 20 ms, so the loop ends after 101 timeouts in a row
                        // (2020 > 2000). While WR_UnsafeIntern is set, timeouts never end the
                        // loop.
                        Thread.Sleep(20);         // process sent command(s)
                        nTimeOut += 20;

                        if (nTimeOut > 2000 && !MAtosFlgs.WR_UnsafeIntern.Value)
                        {
                            bEnd = true;    // firstwr Timeout!
                        }
                        break;
                    case RYI_ResponseCode.SpuriousResp:     // ignore Spurious Responses
                        break;
                    case RYI_ResponseCode.Ok:
                        // An Ok response without values neither resets the timeout sum nor moves
                        // the state.
                        if ((Res is null))              // Got no WR-Values
                            break;

                        // Only an Ok response with values resets the timeout sum.
                        nTimeOut = 0;
                        switch (wrMeasState)
                        {
                            case WrMeasState.DischargePS2:
                                k++;                // Catch one false too low-voltage result from device!
                                // If the smooth step returns false while WR_PS_C is set, power is
                                // switched off.
                                if (!SmoothDischarge.Step(ResultStatus.Status['L'], Res, MAtosFlgs.WR_PS_C.Value))
                                {
                                    if (MAtosFlgs.WR_PS_C.Value)
                                        WRPower(WRPowerStates.Off);
                                }
                                // Leaves after at least three results (k > 2) once |U2| < 1 V and
                                // I2 is NaN or below 5 mA, or at once when Stop3 is set. The X
                                // relay is then put to idle.
                                if (((k > 2) && (Math.Abs(Res.CH_2.U) < 1.0) && ((double.IsNaN(Res.CH_2.I) || (Res.CH_2.I) < 0.005)))
                                    || Stop3)
                                {
                                    WRRelaisX.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                                    wrMeasState = WrMeasState.DischargePS2_1;
                                    LogMessage("MessenWR2_ABC() DischargePS2_1");
                                    k = 0;
                                }
                                // With Stop2 set, the L supply is also switched off. Both paths
                                // still report the result.
                                if (!Stop2)
                                    goto CASE_Off;
                                WRPSOn.PSL_Off.ExecCommand();
                                goto CASE_Off;
                            case WrMeasState.DischargePS2_1:
                                k++;
                                // Waits for more than five results with the X protection relay
                                // flag clear. It then powers off, resets the H side and restarts
                                // the safe wait in DischargePS1.
                                if(!MAtosFlgs.WR_ProtRel_X.Value && k > 5)
                                {
                                    WRPower(WRPowerStates.Off);
                                    wrMeasState = WrMeasState.DischargePS1;
                                    WRPSTestCurrent_H.Zero.ExecCommand();
                                    WRPSDU.PSH_DU_High.ExecCommand();
                                    WRPSDUUmaxH.PSH_DU_Umax.ExecCommand();
                                    k = 0;
                                    LogMessage("MessenWR2_ABC() DischargePS1");
                                    goto CASE_Off;
                              };
                                goto CASE_Off;

                            case WrMeasState.DischargePS1:
                                // k counts every result here, including those seen while the
                                // unsafe flag is set. Power off is sent once, on the second
                                // result.
                                k++;
                                if(k == 2)      // idle?
                                    WRPower(WRPowerStates.Off);

                                if (MAtosFlgs.WR_UnsafeIntern.Value)
                                    goto CASE_Off;

                                LogMessage("MessenWR2_ABC() DischargePS1 Internal Safe");
                                // A channel counts as safe when its voltage is NaN or below 7 V in
                                // magnitude and its current is NaN or below 10 mA.
                                bool h = (double.IsNaN(Res.CH_1.U) || Math.Abs(Res.CH_1.U) < 7.0) && (double.IsNaN(Res.CH_1.I) || Res.CH_1.I < 0.01);
                                bool l = (double.IsNaN(Res.CH_2.U) || Math.Abs(Res.CH_2.U) < 7.0) && (double.IsNaN(Res.CH_2.I) || Res.CH_2.I < 0.01);
                                // Goes on once both channels are safe or k reaches 50. For
                                // example, at k = 50 with CH_2 still at 8 V, the state advances
                                // anyway.
                                if (k < 50 && (!h || !l))
                                    goto CASE_Off;

                                LogMessage($"MessenWR2_ABC() DischargePS1 Safe  {k} ");
                                // -1 makes the post delay count one result more. From here k runs
                                // 0 to 8 and ends on the tenth clean result, not the ninth.
                                k = -1;
                                wrMeasState = WrMeasState.DischargePS1_DemagPostDelay;
                                WRProtect.WRProtect_OnH.ExecCommand();                  // need for PSPulse !!  "Ups=xx" - statement
                                WRProtect.WRProtect_OnL.ExecCommand();
                                WRRelaisH.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                                WRRelaisX.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                                goto CASE_Off;

                            case WrMeasState.DischargePS1_DemagRampDown:
                                // Langsames runter fahren des DU im Falle der Primflux-Demagnitisierung
                                // (weil sonst aufgrund der Wicklungsinduktiviten eine Message f. positive Ups kommt)
                                if (MAtosFlgs.WR_RampH.Value || MAtosFlgs.WR_RampL.Value)
                                    goto CASE_Off;
                                // After the ramp, power goes off and both test voltages return to
                                // default before the safe wait.
                                WRPower(WRPowerStates.Off);
                                wrMeasState = WrMeasState.DischargePS1_DemagWaitSafe1a;
                                k = 0;
                                WRPSTestVoltageH.Default.ExecCommand();
                                WRPSTestVoltageL.Default.ExecCommand();
                                LogMessage("DischargePS1_DemagWaitSafe1a: ");
                                goto CASE_Off;

                            case WrMeasState.DischargePS1_DemagWaitSafe1a:
                                // While Stop is set, every result reapplies DU High and both Umax
                                // presets.
                                if (Stop)
                                {
                                    WRPSDU.PSH_DU_High.ExecCommand();
                                    WRPSDU.PSL_DU_High.ExecCommand();
                                    WRPSDUUmaxH.PSH_DU_Umax.ExecCommand();
                                    WRPSDUUmaxL.PSL_DU_Umax.ExecCommand();
                                }
                                if (MAtosFlgs.WR_UnsafeIntern.Value)
                                    goto CASE_Off;
                                LogMessage($"DischargePS1_DemagWaitSafe1a:  SafeI   U={Res.CH_1.U:F3}V I= {Res.CH_1.I:F6} A");
                                // k only counts results with the unsafe flag clear. The wait ends
                                // once |U1| <= 0.4 V and I1 <= 0.5 mA, or when the pre-incremented
                                // k reaches 100.
                                if (((k += 1) < 100) && (Math.Abs(Res.CH_1.U) > 0.4 || Res.CH_1.I > 0.0005))
                                    goto CASE_Off;
                                // Lowers Umax on the side that did the discharge: 3.0 on L, or 5.0
                                // on H.
                                if (demagData.Settings.UsePSL)
                                {
                                    new WRPSDUUmaxL(3.0).ExecCommand();
                                }
                                else
                                {
                                    new WRPSDUUmaxH(5.0).ExecCommand();
                                }
                                wrMeasState = WrMeasState.DischargePS1_DemagWaitSafe1b;
                                LogMessage($"DischargePS1_DemagWaitSafe1a:         U= {Res.CHR_1.U:F3} I= {Res.CH_1.I:F6} A");
                                k = 0;
                                goto CASE_Off;

                            case WrMeasState.DischargePS1_DemagWaitSafe1b:
                                // The short-circuit means k only counts while the unsafe flag is
                                // clear. k = 0 to 4 keep waiting, so the state moves on the sixth
                                // such result.
                                if (MAtosFlgs.WR_UnsafeIntern.Value || (k++ < 5))
                                    goto CASE_Off;

                                LogMessage($"DischargePS1_DemagWaitSafe1b:  SafeI  U={Res.CH_1.U:F3}V I= {Res.CH_1.I:F6} A");

                                // Unlike the DischargePS1 path, this path sets the H relay with
                                // RelIdlePwr.
                                wrMeasState = WrMeasState.DischargePS1_DemagPostDelay;
                                WRProtect.WRProtect_OnH.ExecCommand();
                                WRProtect.WRProtect_OnL.ExecCommand();
                                WRRelaisH.RelIdlePwr.ExecCommand(WRRelais.RelInv.normal);
                                WRRelaisX.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                                k = 0;
                               goto CASE_Off;

                            case WrMeasState.DischargePS1_DemagPostDelay:
                                k++;
                                // Protection is set to auto on the second result, and checks start
                                // only after k passes 5.
                                if (k == 2)
                                    WRProtect.WRProtect_auto.ExecCommand();
                                if (k <= 5)
                                    goto CASE_Off;

                                // Any protection sense or relay flag pins k at 5, so the
                                // three-result wait to k = 8 starts again on the next result.
                                if ( MAtosFlgs.WR_ProtSenseH.Value || MAtosFlgs.WR_ProtSenseX.Value
                                    || MAtosFlgs.WR_ProtRel_H.Value || MAtosFlgs.WR_ProtRel_X.Value){
                                    k = 5;
                                    goto CASE_Off;
                                }

                                if (MAtosFlgs.WR_UnsafeIntern.Value)
                                    goto CASE_Off;

                                if (MAtosFlgs.WR_ProtSenseH.Value | MAtosFlgs.WR_ProtSenseX.Value)
                                {
                                    k = 5;
                                    goto CASE_Off;
                                }
                                // Relais entlasten (Safe):
                                if (k < 8)
                                    goto CASE_Off;
                                // Reached after three results in a row (k = 6, 7, 8) with all
                                // protection flags and the unsafe flag clear.
                                bEnd = true;
                                goto CASE_Off;


                            // These states only report. CASE_Off is also the common target of
                            // every discharge state, so each valid result is passed on.
                            case WrMeasState.Off:
                            case WrMeasState.Wait_PS1_stable:
                            case WrMeasState.Wait_PS1_retry:
                            case WrMeasState.Wait_PS2_stable:
                            case WrMeasState.measure:
                            CASE_Off:
                                Res.MeasParameter = ActualParameterWR;
                                // Prepare Flags                 
                                mAtosMeasurementFlgs flgs = new()
                                {
                                    bEnd = bEnd,
                                    bSkipDemag = wrMeasState == WrMeasState.DischargePS2 || wrMeasState == WrMeasState.DischargePS2_1,
                                };

                                Res.MeasFlgs = flgs;
                                Res.Phase = sPhase;

                                ongotresult?.Invoke(Res);
                                break;

                            // Any other state throws out of the loop, and the pulse reset after it
                            // is not sent.
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                    default:
                        // Other response codes are reported but do not reset the timeout sum or
                        // end the loop.
                        SendInfo(DCMessage.ErrRespNotOk, "", responseType.Name); // i1 (i1) 0x03 "[(StateID)] [Unexpected response: {1}]";
                        break;
                }

            } while (!bEnd);

            // Runs once the loop ends normally, whether through a safe end or a timeout.
            WRPSPulse.PulseReset.ExecCommand();
            LogMessage("MessenWR2_ABC() Safe");
        }

        /// <summary>
        /// Puts the average buffer info first, then appends the result text to the same builder.
        /// </summary>
        StringBuilder ResultToString(GotResultWR results)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(WRMeasCtr.AverageBufferInfo());
            results.ToString(sb);
            return sb;
        }
        void MessenWR_LL(TrafoWR trafo)
        {
            // The finally block always powers off and sets WRReady, even when the generic run
            // throws.
            try
            {
                ActState.SetSubState(Status.WRPowerOn);
                InitRoundTime(0);

                // Runs a single WR pass at step A and discards the out value.
                WRMessen_Generic(WRMeas.WR, trafo, mAtosGoStep.Step_A, out _, OnGotResult);
            }
            finally
            {
                WRPower(WRPowerStates.Off);
                ActState.SetSubState(Status.WRReady);
            }
        }
        void CheckPSOnAB_Exception()
        {
            // PrimFlux skips the check. A null Header or Mode makes the comparison false, so the
            // check still runs.
            if (demagData.Header?.Mode?.Mode == DemagMode.PrimFlux)
                return;
            if (ActualParameterWR.MeasMode.WR_I1valid)
            {
                // Throws a test setup exception when channel 1 is valid but neither supply A nor
                // supply B reports on.
                if (!MAtosFlgs.WR_PS_A.Value && !MAtosFlgs.WR_PS_B.Value)
                {
                    throw new ExCept.ExcTestSetup();
                }
            }
        }

        void CheckPSOnCD_Exception()
        {
            // Unlike the A/B check, this one is skipped only when PrimFlux and UsePSL are both
            // true.
            if (demagData.Header?.Mode?.Mode == DemagMode.PrimFlux && demagData.Settings.UsePSL)
                return;
            if (ActualParameterWR.MeasMode.WR_I2valid)
            {
                if (!MAtosFlgs.WR_PS_C.Value && !MAtosFlgs.WR_PS_D.Value)
                {
                    throw new ExCept.ExcTestSetup();
                }
            }
        }

        RelaisSetting CalcRelaisSettings(TrafoWR trafo, mAtosGoStep step)
        {
            RelaisSetting settings = new RelaisSetting();
            // Applies a clone of the measure mode first, before any relay parameter is set.
            SetParameterWR(WRMuxMeasureSetup.Clone(trafo.MeasParameter.MeasMode));
            RelaisCodeCombi relaisC;
            switch (trafo.WRMeasureMode)
            {
                case eWRMeasureMode.RelH_RelX:
                case eWRMeasureMode.Demag_TrafoVG:
                    SetParameterWR(trafo.MeasParameter.RelH);
                    SetParameterWR(trafo.MeasParameter.RelX);
                    // Each relay code gets the same RelCmd in both of its arguments.
                    settings.Combi = new RelaisCodeCombi(new RelaisCodeH(trafo.MeasParameter.RelH.RelCmd,trafo.MeasParameter.RelH.RelCmd), new RelaisCodeX(trafo.MeasParameter.RelX.RelCmd, trafo.MeasParameter.RelX.RelCmd));
                    break;
                case eWRMeasureMode.Trafo_VG:
                    if (trafo.TrafoKZ is null)
                        throw new NullReferenceException();

                    // calculate relais
                    // Select Phase Combis
                    relaisC = RelaisCombination.GetRelaisCombinationWR(trafo.TrafoKZ.TrafoCombiWR, trafo.TrafoKZ.VG, trafo.TrafoKZ.D13).PrimSec.Phase(step.cStep);



                    char cSrcR1 = trafo.MeasParameter.MeasMode.Isrc_R1;
                    char cSrcR2 = trafo.MeasParameter.MeasMode.Isrc_R2;
                    // R1 is tested first, so if both sources are '0' only the primary side gets
                    // the self code.
                    if (cSrcR1 == '0')
                    {
                        relaisC = new RelaisCodeCombi(new RelaisCodeH("", "", self: true), relaisC.Sec);
                    }
                    else if (cSrcR2 == '0')
                    {
                        relaisC = new RelaisCodeCombi(relaisC.Prim, new RelaisCodeX("", "", self: true));
                    }

                    SetParameterWR(new WRRelaisH(relaisC.Prim.Value));
                    SetParameterWR(new WRRelaisX(relaisC.Sec.Value));
                    settings.Combi = relaisC;
                    break;

                default: throw new NotImplementedException("Unknown WRMeasureMode");
                }

            // The captions come from ActualParameterWR after the SetParameterWR calls above. A
            // null caption becomes an empty string.
            settings.RelConfigH = ActualParameterWR.RelH.Caption ?? "";
            settings.RelConfigX = ActualParameterWR.RelX.Caption ?? "";
            // Reports the captions as "H:X" together with the chosen combination and the step.
            SendInfo(MAtosMessage.DataRelais, settings.RelConfigH + ":" + settings.RelConfigX, settings.Combi, step.Step);

            return settings;
        }

        bool isProtectH_HighAllowed(Devices.WRMeasureParameter p)
        {
            // Returns false when the option is unset or false, or when p is null.
            if (!Option.WR_TrafoH_with_ProtectHigh.GetValueOrDefault() || p is null)
                return false;
            if (double.IsNaN(TestObject.DUT.TR))
                return false;   // must be known

            // High needs the H test current times TR to be over 10% above the L test current. For
            // example, 2 A × 10 = 20 against 15 × 1.1 = 16.5 gives High.
            bool bHigh = p.ItestH.Itest * TestObject.DUT.TR > p.ItestL.Itest * 1.1;

            LogMessage($"TrafoHX: ProtecH {(bHigh ? "High" : "Low")} IH={p.ItestH.Itest:F2} Ix={p.ItestL.Itest:F2}, TR={TestObject.DUT.TR:F1}");
            return bHigh;
        }
    }
}
