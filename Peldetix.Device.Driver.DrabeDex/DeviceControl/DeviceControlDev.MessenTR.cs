/*
 * Runs a measurement step, detects how a transformer is connected and its vector group, and steps
 * through a relay test table. MessenTR2_Generic sets relays and parameters, then polls the device
 * in a loop. It averages readings and hands them to a result callback until the measure-time
 * flags, a frequency sweep or Stop end the loop. MessenTR2_Qmqm probes cables, earth and terminals
 * on sides H and X, chooses single-phase or three-phase detection, and narrows winding candidates
 * from a measured angle. Parameter changes pass through the shared NewParameter queue and are sent
 * by SetAllParameter calls, while ActualParameterTR, TR_AVG, SkipNextResult and Stop are state the
 * loop shares with other members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;

// ReSharper disable UseVerbatimString

#pragma warning disable 1717

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev
    {

        /// <summary>
        /// Measures one step and reports readings through ongotresult, which defaults to
        /// OnGotResult. The out results holds the last value polled, which is not always the last
        /// one reported. The finally block always closes the series and zeroes gains and test
        /// voltage. Only a normal exit reaches the protection check after it.
        /// </summary>
        private void MessenTR2_Generic(TrafoTR trafo, RelaisCombination rc, mAtosGoStep step, out GotResultTR results, Action<GotResultTR> ongotresult = null,
                                             ICollection<mATOSCommand> cmds = null)
        {
            // Power relay prefix starts as "Hx". It becomes the first character of the primary
            // relay code, or PwrH of the actual setup when no relay label was built. It is then
            // passed with an "H" prefix to the quick HX check, for example "HHx" for the default.
            var relPwr = "Hx";
            ongotresult ??= OnGotResult;
            GotResultTR lastresult = null;

            LogMessage("Start MessenTR2_ABC()");

            // Sweep index restarts at 0, the first listed frequency, whose value later scales the
            // test voltage.
            FreqSweepCnt = 0;

            GotResultTR resOne = null;

            mAtosMeasurementFlgs rFlgs = new();

            // Clear Results to MeasureServices
            GotResultTR Clear = 
                new GotResultTR()
                {
                    Phase = step.Step,
                    TrafoCombiKZ = trafo.TrafoKZ,
                    MeasFlgs = new mAtosMeasurementFlgs() { bClear = true },
                    ACMode = (GotResultTR.eACMode)(trafo.MeasParameter.TRMeasureSetup.TRMode.isImp ? 1 : 0),
                    MeasParameter = trafo.MeasParameter,
                };
            ongotresult(Clear);
            // Voltage adjustment and overcurrent state start fresh for each step; AdjustVoltage
            // then runs on every poll.
            RestartAdjust();
            TROvercurrent.Reset();

            // iFirst counts readings in the current average, and validation starts only once it
            // exceeds 2. iError counts response code 2, and the third one aborts the step.
            int iFirst = 0;
            int iError = 0;

            string rel = "";

            RelaisCodeCombi? rc2 = null;

            // Relays H and X are switched from the phase-specific codes for this step before any
            // parameter is written.
            if (rc != null && rc.PrimSec != null)
            {
                if (rc.PrimSec.Prim != null)
                    new WRRelaisH(rc.PrimSec.Prim.Phase(step.cStep).Value).ExecCommand();

                if (rc.PrimSec.Sec != null)
                    new WRRelaisX(rc.PrimSec.Sec.Phase(step.cStep).Value).ExecCommand();

                 rc2 = rc.PrimSec.Phase(step.cStep);

                rel = TerminalNames.Actual.GetRelaisConfig(rc2, WS.Primary, WS.Secondary);

                if (rc.PrimSec.Prim != null)
                    relPwr = rc.PrimSec.Prim.Phase(step.cStep).Value.Substring(0, 1);
            }

            // Pending parameters from earlier runs are dropped before this step's set is queued.
            NewParameter.Clear();
            ActualParameterTR.Invalidate(); // Clear actual device parameters
            SetParameterTR(step);

            // Queued in a fixed order (go parameter, mode, setup, frequency, NorInv, temperature),
            // then sent together by one SetAllParameter call.
            SetParameterTR(trafo.MeasParameter.GoParameter);
            NewParameter.Enqueue(trafo.MeasParameter.TRMeasMode);
            NewParameter.Enqueue(trafo.MeasParameter.TRMeasureSetup);
            NewParameter.Enqueue(trafo.MeasParameter.Freq);
            NewParameter.Enqueue(trafo.MeasParameter.TRNorInv);
            SetParameterTR(trafo.MeasParameter.TempCalc);
            SetAllParameter();

            // Without a relay combination the label becomes the RelaisH caption, a colon, then the
            // RelaisX caption.
            if (String.IsNullOrEmpty(rel))
            {
                rel = $@"{ActualParameterTR.TRMeasureSetup.RelaisH.Caption}:{
                    ActualParameterTR.TRMeasureSetup.RelaisX.Caption}";
                relPwr = ActualParameterTR.TRMeasureSetup.RelaisH.PwrH;
            }
            SendInfo(MAtosMessage.DataRelais, rel, rc2, step.Step);

            // Impedance mode only sets gain X to X0. Other modes run the quick HX check with the
            // power relay prefix.
            if (trafo.MeasParameter.TRMeasureSetup.TRMode.isImp)
            {
                trafo.MeasParameter.GainX = TRGainMode.Gain_X0___;
            }
            else
            {
                TR_Check_HX_Quick(trafo, "H"+relPwr);
            }
            // Commands the measurement parameter adds to the queue are sent after the check or
            // gain change.
            trafo.MeasParameter.EnqueueCommands(NewParameter);
            SetAllParameter();

            LogMessage("Start MessenTR2_ABC(2)");

            // Single mode with a frequency pair measures twice, first at F_Min set here and then
            // at F_Plus, and reports the average of both.
            bool isSinlgeMode_F = ActualParameterTR.MeasureTime.Mode == TRMeasureTime.eMeasMode.Single &&
                                  ActualParameterTR.Freq.Freq.FreqType == TRFrequencyBase.FreqTypes.Pair;

            if (isSinlgeMode_F)
            {
                NewParameter.Enqueue(ActualParameterTR.Freq.ChangeType(TRFrequency.eFreqDevType.F_Min));
                SetAllParameter();
            }
          
            // Each extra command is first offered to SetParameterTR without sending; when that
            // returns false, the command is executed directly.
            if (cmds != null)
                foreach (var cmd in cmds)
                {
                    if (!SetParameterTR(cmd, false))
                    {
                        cmd.ExecCommand();
                    }
                }

            // The header uses the actual values after all parameters were applied.
            SendInfo(MAtosMessage.SendHeaderInfo, ActualParameterTR.TRMeasureSetup, ActualParameterTR.TRTestVolt, ActualParameterTR.Freq);
           
            try
            {
                // The first message, flagged bFirst and bShow, carries the set test voltage before
                // any reading exists.
                var gotx = new GotResultTR()
                {
                    MeasFlgs = new mAtosMeasurementFlgs()
                    {
                        bFirst = true,
                        bShow = true
                    },
                    TrafoCombiKZ = trafo.TrafoKZ,
                    Phase = step.Step,
                    ACMode = (GotResultTR.eACMode)(trafo.MeasParameter.TRMeasureSetup.TRMode.isImp ? 1 : 0),
                    Uset = trafo.MeasParameter.TRTestVolt.Utest_V,
                    MeasParameter = trafo.MeasParameter,
                };
                ongotresult(gotx);

                // The first three readings are dropped, and the average starts with room for four
                // values until SetDynamicAverageSize changes it.
                SkipNextResult = 3;

                TR_AVG.Clear();
                TR_AVG.AverageSize(4);

                TRMeasureTime.ReInit();
                // Forces one average reset on the first reading, the same reset a ramp flag change
                // triggers through bClrAverageRamp.
                bClrOnceAverageRamp = true;
                
                // Only while this loop runs are new settings allowed; finally clears the flag.
                NewSettingsAllowed = true;
                do
                {
                    var resp = MainStatusHandlerTR(true, false, out results!);

                    if (Stop) 
                        break;

                    TROvercurrent.Check(results);

                   
                    if (iFirst > 2)
                    {
                        ValidateTRValues(results);
                    }

                    AdjustVoltage();

                    switch (resp.Code)
                    {
                        // Code 2 empties the average. The third occurrence throws ExcTestSetup,
                        // and the finally block still sends the closing result.
                        case 2:

                            iError++;
                            if (iError > 2)
                            {
                                throw new ExcTestSetup();
                            }
                            TR_AVG.Clear();
                            break;

                        case 4:
                            // Code 4 only waits 20 ms before the next poll.
                            Thread.Sleep(20);
                            break;

                        // Code 13 carries a reading to process.
                        case 13:

                            {
                                if (results != null!)
                                {
                                    results.Phase = step.Step;
                                    results.TrafoCombiKZ = trafo.TrafoKZ;

                                    CalcValues(results);

                                    // A ramp flag or the one-time start flag empties the average,
                                    // resets the count and sends "tc". The reading is still used
                                    // afterwards.
                                    if (bClrAverageRamp || bClrOnceAverageRamp)
                                    {
                                        TR_AVG.Clear();
                                        iFirst = 0;
                                        _Drv.ExecCmd("tc").IfOk();
                                        bClrOnceAverageRamp = false;
                                    }

                                    // A skipped reading uses continue, which in a do-while jumps
                                    // straight to the loop condition. Sweep handling and
                                    // SetAllParameter do not run for it.
                                    if (SkipNextResult > 0)
                                    {
                                        SkipNextResult--;
                                        continue;
                                    }

                                    // rel_res keeps qual12 as it is after averaging. qual12 is
                                    // then replaced by the averager's resolution, or 0 while fewer
                                    // than two values are buffered.
                                    TR_AVG.Avg.Average(ref results);

                                    var rel_res = results.qual12;

                                    if (TR_AVG.Avg.avgRatioRe.NumOfValsInAvgBuffer < 2)
                                        results.qual12 = 0;
                                    else
                                        results.qual12 = TR_AVG.Avg.avgRatioRe.ResultResolution;

                                    iFirst++;
                                    // On the second reading, a negative sum of resolution and the
                                    // earlier qual12 restarts the average, for example -3 + 1 = -2
                                    // clears it.
                                    if (iFirst == 2 && (TR_AVG.Avg.avgRatioRe.ResultResolution + rel_res)  < 0)
                                    {
                                        TR_AVG.Avg.Clear();
                                    }

                                    // Average size follows the U2 magnitude. The measure-time
                                    // object then derives this reading's flags from elapsed time
                                    // and the averager.
                                    ActualParameterTR.MeasureTime.SetDynamicAverageSize(results.U2.Magnitude, TR_AVG.AverageSize);

                                    rFlgs = ActualParameterTR.MeasureTime.Measureflags(results.RelTime_ms, TR_AVG);

                                    if (iFirst > 0)
                                    {
                                        switch (ActualParameterTR.MeasureTime.Mode)
                                        {
                                            default:
                                            case TRMeasureTime.eMeasMode.Intervall:
                                                break;

                                            // In pair mode, ending at F_Min cancels last and
                                            // store, keeps the reading, queues F_Plus and restarts
                                            // count and time. Ending at F_Plus replaces results by
                                            // the average of both readings and returns the
                                            // frequency type to normal.
                                            case TRMeasureTime.eMeasMode.Single:
                                                // One Meas
                                                if (rFlgs.bLast && isSinlgeMode_F)
                                                {
                                                    switch (ActualParameterTR.Freq.FType)
                                                    {
                                                        case TRFrequency.eFreqDevType.F_Min:
                                                            rFlgs.bLast = false;
                                                            rFlgs.bStore = false;
                                                            TimeStartTR_ms = 0;

                                                            resOne = results;

                                                            NewParameter.Enqueue(ActualParameterTR.Freq.ChangeType(
                                                      TRFrequency.eFreqDevType.F_Plus));
                                                            iFirst = 0;

                                                            break;

                                                        case TRFrequency.eFreqDevType.F_Plus:
                                                        default:
                                                            // average both results
                                                            var resTwo = results;
                                                            results = GotResultTR.Average(resOne, resTwo);
                                                            ActualParameterTR.Freq.FType = TRFrequency.eFreqDevType.F_Normal;
                                                            break;
                                                    }
                                                }
                                                
                                                break;


                                            // Continuous mode ends only when BNext is set. The
                                            // new-settings event then fires with no button and the
                                            // reading becomes the last.
                                            case TRMeasureTime.eMeasMode.Cont:

                                                if (ActualParameterTR.MeasureTime.BNext)
                                                {
                                                    EventNewSettings?.Invoke(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.None));
                                                    rFlgs.bLast = true;
                                                }
                                                break;
                                        }

                                        // Reported readings get the relay label, combination,
                                        // flags and a shallow copy of the actual parameters, and a
                                        // Stop marks the reading as last.
                                        results.Relais = rel;
                                        results.RelCombi = rc2;

                                        rFlgs.bLast |= Stop;
                                        // Flags are cloned so later changes to rFlgs, such as the
                                        // sweep clearing bLast, do not alter the reading already
                                        // reported.
                                        results.MeasFlgs = rFlgs.Clone();

                                        results.MeasParameter = ActualParameterTR.ShallowCopy();
                                        ActualParameterTR.TempCalc.CalcAvgTemp(results);

                                        var str = ResultToString(results);
                                        SendInfo(DCMessage.Debug, str.ToString());

                                        // lastresult tracks the last reading given to the
                                        // callback, and finally uses it to close the series.
                                        lastresult = results;
                                        ongotresult(results);
                                    }
                                    else
                                    {
                                        rFlgs.bLast = false;
                                        iError = 0;
                                    }

                                }
                            }
                            break;

                        default:
                            SendInfo(DCMessage.ErrRespNotOk, "?m1", resp.Name);
                            break;
                    }

                    // With a sweep on, the end of a series moves to the next frequency instead of
                    // ending the loop. Test voltage scales by min(f, 50) divided by the first
                    // listed frequency. For [50, 25, 100], index 1 gives 25/50 = 0.5 of Utest and
                    // index 2 gives 50/50 = 1. The average is cleared and SkipResultsFreqChange
                    // readings, never below 0, are dropped. After the last frequency bLast stays
                    // set and the loop ends.
                    if (rFlgs.bLast)
                    {
                        // Last Cycle but Sweeps active continue...
                        var sweep = trafo.MeasParameter.FrequencySweep;
                        if (sweep is { SweepDuringOn: true })
                        {

                            if (++FreqSweepCnt < trafo.MeasParameter.FrequencySweep.Frequencies.Count)
                            {
                                // Next frequency
                                var f0_Hz = Math.Min(trafo.MeasParameter.FrequencySweep.Frequencies[FreqSweepCnt], 50);
                                var f1_Hz = trafo.MeasParameter.FrequencySweep.Frequencies[0];
                                f0_Hz /= f1_Hz;

                                SetParameterTR(new TRTestVoltage(trafo.MeasParameter.TRTestVolt.Utest_V * f0_Hz), true);
                                SetParameterTR(new TRFrequency(trafo.MeasParameter.FrequencySweep.Frequencies[FreqSweepCnt]) { Tag = FreqSweepCnt }, true);

                                TR_AVG.Avg.Clear();
                                SkipNextResult = Math.Max(0, trafo.MeasParameter.FrequencySweep.SkipResultsFreqChange);

                                rFlgs.bLast = false;
                            }
                        }
                      
                     }

                    // Runs on each processed pass, so a change queued during it, such as F_Plus,
                    // reaches the device before the next poll.
                    SetAllParameter();

                } while (!rFlgs.bLast && !Stop);
            }
            finally
            {
                NewSettingsAllowed = false;

                // If nothing was reported, an empty result flagged last and stored closes the
                // series. If the last reading lacked either flag, a copy with both set is sent,
                // and the object already handed out stays unchanged.
                if (lastresult == null)
                {
                    ongotresult(new GotResultTR()
                    {
                        MeasFlgs = new mAtosMeasurementFlgs()
                        {
                            bLast = true,
                            bStore = true
                        },
                        Phase = step.Step,
                        MeasParameter = trafo.MeasParameter
                    });
                }
                else if(!lastresult.MeasFlgs.bLast || !lastresult.MeasFlgs.bStore)
                {
                    lastresult = lastresult.ShallowCopy();
                    lastresult.MeasFlgs = lastresult.MeasFlgs.Clone();
                    lastresult.MeasFlgs.bLast = true;
                    lastresult.MeasFlgs.bStore = true;

                    ongotresult(lastresult);
                }

                // Zero gains, 0 V and a 100 ms pause end every run, whether it finished, stopped
                // or threw.
                SetParameterTR(TRGainMode.Gain_N0___, true);
                SetParameterTR(TRGainMode.Gain_X0___, true);
                TRTestVoltage.Ut_0V.ExecCommand();
                Thread.Sleep(100);
            } 

            // If either protection sense flag is set, ExcProtect is thrown after cleanup.
            if (MAtosFlgs.WR_ProtSenseH.Value || MAtosFlgs.WR_ProtSenseX.Value)
                throw new ExcProtect();
        }

        /// <summary>
        /// Builds the debug line: count in the average buffer, "F" when full or a space, then the
        /// result's text, e.g. "4,F," followed by the values.
        /// </summary>
        StringBuilder ResultToString(GotResultTR results )
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0}",TR_AVG.NumOfValuesInAvgBuffer);
            sb.AppendFormat(",{0},", TR_AVG.AverageIsFull() ? "F" : " ");
            results.ToString(sb);
            return sb;
        }

        /// <summary>
        /// True unless the combination is primary D, secondary Y with group 3 or 9. For example D-Y
        /// 5 passes and D-Y 3 is dropped.
        /// </summary>
        private bool Cond_not_DY_39(WindingCombiKZ c )
        {
            return c.WindingCombi.TypPrim != strWinding.Winding_D_ ||
                   c.WindingCombi.TypSec  != strWinding.Winding_Y_ ||
                   (c.KZ != VectorGroups.V3 && c.KZ != VectorGroups.V9);
        }


        /// <summary>
        /// Same test for primary Y with secondary D.
        /// </summary>
        private bool Cond_not_YD_39(WindingCombiKZ c)
        {
            return c.WindingCombi.TypPrim != strWinding.Winding_Y_ ||
                   c.WindingCombi.TypSec != strWinding.Winding_D_ ||
                   (c.KZ != VectorGroups.V3 && c.KZ != VectorGroups.V9);
        }

        /// <summary>
        /// Every Stop check returns early, yet finally still sends the Go event, switches power off
        /// and sets TRReady. Findings go out as DataTrafoDetect messages: a T code for the
        /// connection type, L with all candidates and LF with the filtered count.
        /// </summary>
        private void MessenTR2_Qmqm(TrafoTR trafo)
        {
            ActState.SetSubState(Status.TRWorking);

            // Auto transformer mode is on when AddInfo includes "AutoTrafo"; "WithZ" below is
            // tested the same way.
            bool WithAutoTrafo = trafo.MeasParameter.GoParameter.AddInfo.Contains("AutoTrafo");

            try
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.None));

                OnGotResult(GotResultTR.GotResultTRClear());

                // Side H is probed first for cable, connection and earth, and an earthed side is
                // reported as "EarthH". Side X then follows the same steps.
                var hv = TR_Check_CablePlugedIn('H');

                if (Stop)
                    return;

                var ts = TR_Check_Trafo_connected('H', hv);

                ts.Earth = TR_Check_HXEarth_Quick('H');
                SendInfo(MAtosMessage.InfoTrafoDetectConn, ts.Connected('H'));
                if (ts.Earth)
                {
                    SendInfo(MAtosMessage.DataTrafoDetect, "EarthH", null!, new List<WindingCombiKZ>());
                    SendInfo(MAtosMessage.InfoTrafoDetectConEarth, "H");
                }

                var nv = TR_Check_CablePlugedIn('X');
                if (Stop) 
                    return;
                
                var tn = TR_Check_Trafo_connected('X', nv);

                tn.Earth = TR_Check_HXEarth_Quick('X');
                if (Stop)
                    return;

                SendInfo(MAtosMessage.InfoTrafoDetectConn, tn.Connected('X'));
                if (tn.Earth)
                {
                    SendInfo(MAtosMessage.DataTrafoDetect, "EarthX", null!, new List<WindingCombiKZ>());
                    SendInfo(MAtosMessage.InfoTrafoDetectConEarth, "X");
                }
                if (Stop) 
                    return;

                // Terminals 1 and 2 are required on both sides. The message names what is missing,
                // for example "X1,X2" when only X lacks them, then T00 and LF0 report no result.
                if (!ts.T12 || !tn.T12)
                {
                    if (!ts.T12 && !tn.T12)
                    {
                        SendInfo(MAtosMessage.ErrTrafoDetectCheck, "H1,H2,X1,X2");
                    }
                    else if (!tn.T12)
                    {
                        SendInfo(MAtosMessage.ErrTrafoDetectCheck, "X1,X2");
                    }
                    else
                    {
                        SendInfo(MAtosMessage.ErrTrafoDetectCheck, "H1,H2");
                    }

                    SendInfo(MAtosMessage.DataTrafoDetect, "T00", "", new List<WindingCombiKZ>());
                    SendInfo(MAtosMessage.DataTrafoDetect, "LF0", "", null!);

                    return;
                }

                if (Stop)
                    return;

                // Without terminal 3 on either side the object is treated as single-phase: a 10 V
                // quick measurement across 1-2 is split into group and rest. Group 0 or 6 with
                // rest strictly between -5 and +5 gives S-0 or S-6, so rest 4.9 passes and rest 5
                // is an error. Auto mode accepts group 0 as Sa-0 at any rest and rejects group 6.
                if (!ts.T3 || !tn.T3)
                {
                    SendInfo(MAtosMessage.DataTrafoDetect, "T22", "S:S-?", new List<WindingCombiKZ>());


                    var gr = TR_Check_MeasTRQuick(TRMeasureSetup.TR_H_hl, TRTestVoltage.Ut_10V, "1-2", "1-2");
                 
                    var lstx = new List<WindingCombiKZ>();
                    
                    var (kz, rest) = VectorGroups.Get_KZ_Rest(gr.Angle_deg);

                    switch (kz)
                    {
                        case 0:
                            if (WithAutoTrafo)
                            {
                                lstx.Add(new WindingCombiKZ(Tables.GenMA_Combi_S_sa.WindingCombi, VectorGroups.V0, null));
                                SendInfo(MAtosMessage.DataTrafoDetect, "LF1", "S:Sa-0", lstx);
                            }
                            else if (rest > -5 && rest < +5)
                            {
                                lstx.Add(new WindingCombiKZ(Tables.GenMA_Combi_S_s_.WindingCombi, VectorGroups.V0, null));
                                SendInfo(MAtosMessage.DataTrafoDetect, "LF1", "S:S-0", lstx);
                            }
                            else
                            {
                                SendInfo(MAtosMessage.ErrTrafoDetectCheck, "H1,H2");
                            }
                            break;
                    
                        case 6:
                            if (WithAutoTrafo)
                            {
                                SendInfo(MAtosMessage.ErrTrafoDetectCheck, "H1,H2");
                            }
                            else if (rest > -5 && rest < +5)
                            {
                                lstx.Add(new WindingCombiKZ(Tables.GenMA_Combi_S_s_.WindingCombi, VectorGroups.V6, null));
                                SendInfo(MAtosMessage.DataTrafoDetect, "LF1", "S:S-6", lstx);
                            }
                            else
                            {
                                SendInfo(MAtosMessage.ErrTrafoDetectCheck, "H1,H2");
                            }
                            break;

                        default:
                            SendInfo(MAtosMessage.ErrTrafoDetectCheck, "H1,H2");
                            break;
                    }

                    return;
                }

                if (Stop)
                    return;

                SendInfo(MAtosMessage.InfoTrafoDetectConn, "H3,X3");
                if (Stop)
                    return;

                var H_win = new List<strWinding>();
                var X_win = new List<strWinding>();

                // Delta is a candidate only for a side found not earthed; star is always a
                // candidate.
                if (!ts.Earth)
                {
                    H_win.Add(strWinding.Winding_D_);
                }

                if (!tn.Earth)
                {
                    X_win.Add(strWinding.Winding_D_);
                }

                H_win.Add(strWinding.Winding_Y_);
                X_win.Add(strWinding.Winding_Y_);
                // A side with a neutral is a star; a zig-zag is searched, as without a neutral, only when asked.
                var N_win = new List<strWinding> { strWinding.Winding_Yn };

                if (trafo.MeasParameter.GoParameter.AddInfo.Contains("WithZ"))
                {
                    H_win.Add(strWinding.Winding_Z_);
                    X_win.Add(strWinding.Winding_Z_);
                    N_win = strWinding.Windings_YnZn.ToList();
                }


                // A side with a neutral (T0) uses N_win. The code is T plus 4 or 3 per side, e.g.
                // "T43" when only H has a neutral.
                var ltrans = StandardManager.Actual.GetTrafoCombinations(ts.T0 ? N_win.ToArray() : H_win.ToArray(), tn.T0 ? N_win.ToArray() : X_win.ToArray());
                SendInfo(MAtosMessage.DataTrafoDetect, $"T{(ts.T0 ? "4" : "3")}{(tn.T0 ? "4" : "3")}", TrafoCombinations.ListToString(ltrans), new List<WindingCombiKZ>());

                // The caller's measure time is overwritten with ChkQmQm_mt for the detection
                // measurement.
                trafo.MeasParameter.MeasureTime = ChkQmQm_mt;
                

                if (Stop)
                    return;

                // A null result ends detection without any candidate message.
                MessenTR2_3P3P(trafo, out GotResultTR? result);

                if (result == null)
                {
                    return;
                }

                var winComb = new List<WindingCombiKZ>();

                // Rest between -5 and +5 inclusive, unlike the single-phase test, looks up the
                // matching combinations for the group. Otherwise one generic 3P3p entry is used.
                // In auto mode group 0 gives Ynya when both sides have a neutral, else Y_Ya, and
                // other groups give 3P3p.
                var (kzx, restx) = VectorGroups.Get_KZ_Rest(result!.Angle_deg);

                switch (kzx)
                {
                    case 0:
                        if(WithAutoTrafo)
                            winComb.Add(new WindingCombiKZ(ts.T0 && tn.T0 ? strWindingCombi.Combi_Ynya : strWindingCombi.Combi_Y_Ya, VectorGroups.V0, null));
                        else if (!(restx < -5 || restx > +5))
                            winComb = StandardManager.Actual.GetWindingCombiKZs(ltrans, kzx);
                        else
                            winComb.Add(new WindingCombiKZ(strWindingCombi.Combi_3P3p, VectorGroups.Get(kzx), null));
                        break;

                    default:
                        if (!WithAutoTrafo && !(restx < -5 || restx > +5))
                            winComb = StandardManager.Actual.GetWindingCombiKZs(ltrans, kzx);
                        else
                            winComb.Add(new WindingCombiKZ(strWindingCombi.Combi_3P3p, VectorGroups.Get(kzx), null));
                        break;
                }

                // The full list goes out as L plus its count. With more than one candidate, D-Y
                // and Y-D at groups 3 and 9 are removed before LF is sent, and a single candidate
                // is never filtered.
                SendInfo(MAtosMessage.DataTrafoDetect, $"L{winComb.Count}", WindingCombiKZ.ListToString(winComb), winComb);

               
                var lwinComb2 = winComb;
                if (lwinComb2.Count > 1)
                {
                    lwinComb2 = lwinComb2.Where(Cond_not_DY_39)
                                .Where(Cond_not_YD_39).ToList();
                }

                SendInfo(MAtosMessage.DataTrafoDetect, $"LF{lwinComb2.Count}", WindingCombiKZ.ListToString(lwinComb2), lwinComb2);
            }
            finally
            {
                EventNewSettings(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));

                TRPower(TRPowerStates.Off, false);
                ActState.SetSubState(Status.TRReady);
            }
        }

        #region Testing

        /// <summary>
        /// Negative N runs the whole table, otherwise only entry N.
        /// </summary>
        private int TestRelais(int N )
        {
            if (N < 0)
            {
                return TestRelais(DC_Dev_TR_Test.Testpoint.Table);
            }
            else
            {
                return TestRelais(DC_Dev_TR_Test.Testpoint.Table[N]);
            }
        }

        /// <summary>
        /// The point is written into slot 0 of the shared OnePara array so it runs through the
        /// array overload.
        /// </summary>
        private int TestRelais(DC_Dev_TR_Test.Testpoint tp )
        {
            OnePara[0] = tp;
            return TestRelais(OnePara);
        }

        

        /// <summary>
        /// For each point the structured command runs first, then the raw command string, each
        /// logged with its label. Stop ends the run after sending and before the status poll, and
        /// Wait adds 500 ms. Start and end markers use the Error message type, and the result is
        /// always 0.
        /// </summary>
        private int TestRelais(DC_Dev_TR_Test.Testpoint[] tps)
        {

            SendInfo(DCMessage.Error, $"#Start Relais Test {DateTime.Now:yyyy.MM.dd HH:mm}");

            foreach (var tp in tps)
            {
                if (tp.CCmd != null)
                {
                    tp.CCmd.ExecCommand();
                    if (!String.IsNullOrEmpty(tp.Bez))
                    {
                        SendInfo(DCMessage.Info, tp.Bez, tp.CCmd.ToString());
                    }
                }

                if (!String.IsNullOrEmpty(tp.Cmd))
                {
                    _Drv!.SendCmd(tp.Cmd);
                    SendInfo(DCMessage.Info, tp.Bez, tp.Cmd);
                }

                if (Stop) 
                    break;

                MainStatusHandlerWR(true, false, out _);

                if (tp.Wait)
                {
                    Thread.Sleep(500);
                }
            }

            SendInfo(DCMessage.Error, $"#End of Test !");

            return 0;
        }

        #endregion
    }
}
