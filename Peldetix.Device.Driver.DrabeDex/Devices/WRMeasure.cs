/*
 * Runs the per-sample state machine that turns raw resistance results into averaged, flagged
 * results and decides when a measurement is shown, judged stable, stored and held for a tap
 * change. NewResults is called for every incoming result. In Hide it only feeds the slope
 * controllers until both channels qualify. From Show onward it averages through WR_AVG, updates
 * the once-per-report stability buffers and then advances State. SetTimeStab and the dT_ms setter
 * resize the buffers through UpdateNumOfSamples, which reads MeasureTime and StabAssist. Restart
 * returns buffers, counters and flags to Hide.
 */
using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.Extensions.Color;
using Peldetix.Device.Driver.Lib.Mathematics;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRMeasureController
    {
        /// <summary>WR_10:Driver specific config in UI.</summary>
        public bool EnableR1, EnableR2;
        /// <summary>
        /// Stays null until SetTimeStab receives an assistant; UpdateNumOfSamples and Restart both
        /// dereference it.
        /// </summary>
        private WRStabilityAssistant _stabAssist;
        /// <summary>
        /// Absolute lower resistance limits for the slope checkers. They are set by Restart(double,
        /// double) and overwritten in Hide from the measurement parameters.
        /// </summary>
        private double R1MinLimit, R2MinLimit;

        public void EnableCh(mAtosMeasMode mode)
        {
            // Takes both channel enables from the measurement mode; a disabled channel is treated
            // as always ready and always green.
            EnableCh(mode.WR_R1valid, mode.WR_R2valid);
        }

        public void EnableCh(bool R1, bool R2)
        {
            EnableR1 = R1;
            EnableR2 = R2;
        }

        /// <summary>
        /// Configfile depending Measuring Time
        /// </summary>
        public WRMeasureTime MeasureTime
        {
            get
            {
                return _measureTime;
            }
        }

        /// <summary>
        /// Empties the raw and once-per-report resistance buffers, so stability must be rebuilt
        /// from new samples.
        /// </summary>
        private void Stab_R___Clear()
        {
            Stab_R1.Clear();
            Stab_R2.Clear();
            Stab_R1_1s.Clear();
            Stab_R2_1s.Clear();
        }

        public WRStabilityAssistant StabAssist
        {
            get
            {
                return _stabAssist;
            }
        }

        /// <summary>
        /// Wird nicht direkt zugewiesen, sondern per Parameter.
        /// Ausserdem wird die Buffergröße der Berechnenden Objekte neu berechnet.
        /// </summary>
        public void SetTimeStab(WRMeasureTime measureTime, WRStabilityAssistant stabilityAssistant = null)
        {
            // A null argument keeps the current value, so either setting can be changed alone.
            if (measureTime != null)
            {
                _measureTime = measureTime;
            }

            if (stabilityAssistant != null)
            {
                _stabAssist = stabilityAssistant;
            }

            // Buffer sizes are recomputed only when both settings are present, because
            // UpdateNumOfSamples reads both.
            if (_stabAssist != null && _measureTime != null)
            {
                UpdateNumOfSamples();
            }
        }

        public int dT_ms
        {
            get
            {
                return _dt_ms;
            }
            set
            {
                // The new sample interval changes every buffer size, so the old stability samples
                // are dropped. UpdateNumOfSamples divides by this value, and StabAssist must
                // already be set.
                _dt_ms = value;
                UpdateNumOfSamples();
                Stab_R___Clear();
            }
        }

        public void UpdateNumOfSamples()
        {
            // Integer division gives an odd sample count for half of span d. For example, d 10000
            // with dT_ms 200 gives 10000/2/200 = 25, times 2 plus 1 = 51.
            int R(int d) => d / 2 / dT_ms * 2 + 1; // ensure odd number: (d / dT_ms) |1
            StabShow_R1.SlC.SetLimits(R1MinLimit, 0.01);
            StabShow_R2.SlC.SetLimits(R2MinLimit, 0.01);
            // The display slope controllers use the configured slope length, independent of the
            // stability span.
            StabShow_R1.Size = StabShow_R2.Size = MeasureTime.SlopeLength;
            StabShow_I1.SlC.SetLimits(0.01, 0.01);
            StabShow_I2.SlC.SetLimits(0.05, 0.01);
            StabShow_I1.Size = StabShow_I2.Size = MeasureTime.SlopeLength;

            // Raw buffers hold one stability span of samples, e.g. 10000 ms at 200 ms is 50. The 1
            // s buffers hold one value per second, e.g. 10.
            Stab_R1.Size = Stab_R2.Size = StabAssist.TimeSpan_ms / dT_ms;
            Stab_R1_1s.Size = Stab_R2_1s.Size = StabAssist.TimeSpan_ms / 1000;

            // Time-only mode uses the configured average length. Otherwise the average covers at
            // least the configured ticks and grows with the span: the full span below 10 s, a
            // fixed 10 s window up to 20 s, and half the span beyond. For example, 30000 ms at 200
            // ms gives R(15000) = 75.
            WR_AVG.AvgSize = StabAssist.TimeOnly ? MeasureTime.AverageTime_ticks
                : StabAssist.TimeSpan_ms < 10000 ? Math.Max(R(StabAssist.TimeSpan_ms), MeasureTime.AverageTime_ticks)
                : StabAssist.TimeSpan_ms < 20000 ? Math.Max(R(10000), MeasureTime.AverageTime_ticks)
                : Math.Max(R(StabAssist.TimeSpan_ms / 2), MeasureTime.AverageTime_ticks);
        }



        public SlopeController StabShow_R1 { get; set; } = new SlopeController(9, new SlopeChecker(1e-4, 0.01) { Caption = "StabShowR1" });
        public SlopeController StabShow_R2 { get; set; } = new SlopeController(9, new SlopeChecker(1e-4, 0.01) { Caption = "StabShowR2" });
        public SlopeController StabShow_I1 { get; set; } = new SlopeController(9, new SlopeChecker(0.01, 0.02) { Caption = "StabShowI1" });
        public SlopeController StabShow_I2 { get; set; } = new SlopeController(9, new SlopeChecker(0.01, 0.02) { Caption = "StabShowI2" });


        /// <summary>
        /// Placeholder checkers with zero limits; Restart replaces both with limits from
        /// R1MinLimit, R2MinLimit and the assistant's relative change.
        /// </summary>
        public SlopeChecker Slc_R1 = new SlopeChecker(0.0, 0.0) { Caption = "Slc_R1" };
        public SlopeChecker Slc_R2 = new SlopeChecker(0.0, 0.0) { Caption = "Slc_R2" };
        public readonly SlopeData Stab_R1 = new SlopeData(200);
        public readonly SlopeData Stab_R2 = new SlopeData(200);
        public readonly SlopeData Stab_R1_1s = new SlopeData(10);
        public readonly SlopeData Stab_R2_1s = new SlopeData(10);
        public readonly DeviceControlDev.WRAvgDataGrp WR_AVG = new DeviceControlDev.WRAvgDataGrp();

        /// <summary>
        /// Shared flag set; each result receives a clone, so later changes here do not alter
        /// results already returned.
        /// </summary>
        private readonly mAtosMeasurementFlgs Flags;
        /// <summary>
        /// Set when a hold ends in normal interval mode; the next report sample in Sample then
        /// carries bFirst and bClear and sends one button event.
        /// </summary>
        private bool SendFirstClearOnce; // flag to trigger the tap startup clear command to the terminal. First Intervall or Continue            
        /// <summary>
        /// Set once when Hide changes to Show.
        /// </summary>
        public OneTimeFlag Change2Show = new OneTimeFlag();
        /// <summary> 
        /// Relative time counter (zero at start of cycle). 
        /// Captures start of averaging, first event, last event, stop of cycle.
        /// Resolution is 1/100s (ticks).
        /// </summary> 
        private int Event_ticks, Rx_tick, ReportCnt, StoreCnt;

        /// <summary>
        /// Tap change has been requested.
        /// Stored value is held until measurement init.
        /// </summary>
        public bool NextTap;

        /// <summary>
        /// Continuous measurement mode is selected.
        /// </summary>
        public bool ModeCont;

        /// <summary>
        /// During sample state, the average mode has been completed once.
        /// and due to better measurement result
        /// </summary>
        public bool NoFallBack2Stable;

        /// <summary>
        /// Current measurement state.
        /// </summary>
        public WRMeasureStates State { get; private set; } = WRMeasureStates.Hide;

        private WRMeasureTime _measureTime = WRMeasureTime.Single;
        private int _dt_ms = 200;
        /// <summary>
        /// Tick of the first store in fixed-time single mode; later periodic stores must come at
        /// least half an average after it.
        /// </summary>
        private int RxTick1stIntervall;

        /// <summary>
        /// Counts qualifying Hide samples in total, not consecutively; only Restart resets it.
        /// </summary>
        public int OkCounter;


        public WRMeasureController()
        {
            Flags = new mAtosMeasurementFlgs();
        }

        /// <summary>
        /// WR_10:Calculated here. Should be included in WRMeasDataGrp Struct
        /// </summary>
        private double GetItestRel(char ch, GotResultWR res)
        {
            (char Isrc, double I) Itest = ch switch
            {
                '1' => (res.CHR_1.Isrc, res.CHR_1.I),
                '2' => (res.CHR_2.Isrc, res.CHR_2.I),
                _ => ('0', 1)
            };
            double Imax = Itest.Isrc switch
            {
                '1' => res.MeasParameter.ItestH.Itest,
                '2' => res.MeasParameter.ItestL.Itest,
                _ => 1
            };
            return Itest.I / Imax;
        }

        /// <summary>
        /// WR_10:Calculated here. Should be included in WRMeasDataGrp Struct
        /// </summary>
        private double GetUtest(char ch, GotResultWR res, GotResultStatus stat)
        {
            // Looks up the supply voltage feeding the channel's source: '1' reads supply H, '2'
            // supply L, anything else 1.
            char Up = ch switch
            {
                '1' => res.CHR_1.Isrc,
                '2' => res.CHR_2.Isrc,
                _ => '0'
            };
            return Up switch
            {
                '1' => stat.Status['H'].Uout,
                '2' => stat.Status['L'].Uout,
                _ => 1
            };
        }

        private bool isAllGreen(GotResultWR res)
        {
            return isR1Green(res) && isR2Green(res);
        }

        private bool isR1Green(GotResultWR res)
        {
            // A disabled channel is always green. An enabled one needs a stable colour and a full
            // 1 s buffer, so removing entries from that buffer keeps the channel from turning
            // green.
            return !EnableR1 || (res.CHR_1.Stability.isStable() && Stab_R1_1s.isFull);
        }

        private bool isR2Green(GotResultWR res)
        {
            return !EnableR2 || (res.CHR_2.Stability.isStable() && Stab_R2_1s.isFull);
        }
        //--------------------------------------------------
        public GotResultWR NewResults(GotResultWR resIn, GotResultStatus stat)
        {
            // A null input produces a null result and leaves all state untouched.
            if (resIn == null) return null;

            //----------------------------------------------
            Rx_tick = (int)(resIn.RelTime_s * MeasureTime.ReportingRate_rxticks + 0.5);
            GotResultWR resOut;

            switch (State)
            {
                case WRMeasureStates.Hide:
                    // In Hide nothing is averaged; the raw values only feed the display slope
                    // controllers.
                    StabShow_R1.Add(resIn.CHR_1.R, true, "StabShow_R1");
                    StabShow_R2.Add(resIn.CHR_2.R, true, "StabShow_R2");
                    // Current slopes are tracked only once the current exceeds half the source's
                    // test current.
                    if (GetItestRel('1', resIn) > 0.5)
                    {
                        StabShow_I1.Add(resIn.CHR_1.I, false, "StabShow_I1");
                    }
                    if (GetItestRel('2', resIn) > 0.5)
                    {
                        StabShow_I2.Add(resIn.CHR_2.I, false, "StabShow_I2");
                    }
                    // Counts a channel as shorted when, after 2 s, its current stays below
                    // Uout/100 kΩ times the elapsed time. For example, 10 V at 4 s gives a
                    // threshold of 0.0004 A.
                    bool R1short = resIn.RelTime_s > 2 && resIn.CHR_1.I < GetUtest('1', resIn, stat) / 100E3 * resIn.RelTime_s;
                    bool R2short = resIn.RelTime_s > 2 && resIn.CHR_2.I < GetUtest('2', resIn, stat) / 100E3 * resIn.RelTime_s;
                    R1MinLimit = resIn.MeasParameter.LimitAbs_R(resIn.CHR_1.Isrc);
                    R2MinLimit = resIn.MeasParameter.LimitAbs_R(resIn.CHR_2.Isrc);
                    // A channel is ready when disabled, shorted, or when its resistance or current
                    // slope says show.
                    bool r1 = !EnableR1 || StabShow_R1.isShow || R1short || StabShow_I1.isShow;
                    bool r2 = !EnableR2 || StabShow_R2.isShow || R2short || StabShow_I2.isShow;
                    if (r1 && r2)
                    {
                        // Post-increment means the fifth qualifying sample triggers Show: counts 0
                        // to 3 fail the test, and 4 passes.
                        if (OkCounter++ > 3)
                        {
                            State = WRMeasureStates.Show;
                            Change2Show.Set();
                            Flags.bStable = true;
                            ReportCnt = 0;
                        }
                    }

                    // Hidden results pass through unaveraged with the current flags attached.
                    resOut = resIn;  // still 'hidden', not show
                    resOut.MeasFlgs = Flags.Clone();
                    return resOut;

                case WRMeasureStates.Show:
                case WRMeasureStates.Stable:
                case WRMeasureStates.Sample:
                case WRMeasureStates.Finish:
                case WRMeasureStates.Hold:
                    Stab_R1.Add(resIn.CHR_1.R, false);
                    Stab_R2.Add(resIn.CHR_2.R, false);
                    WR_AVG.Add(resIn);  // Update the average data with the new results.
                    // The average is taken over a rounded count of buffered values, so results are
                    // averaged even before the buffer is full.
                    resOut = WR_AVG.CalcAvg(MeasureTime.RoundTox1(WR_AVG.NumOfValuesInAvgBuffer));
                    resOut.MeasFlgs = Flags.Clone();
                    // Fires once per reporting period, offset by half the average window, and only
                    // when the average buffer is full. For example, with half 50 and rate 100 it
                    // fires at ticks 150, 250 and so on, but only when Rx_tick lands exactly on
                    // them.
                    if ((Rx_tick - MeasureTime.AverageTimeHalf_ticks) % MeasureTime.ReportingRate_ticks == 0 && WR_AVG.AverageIsFull(10))
                    {// do something every second
                        resOut.MeasFlgs.bShow = true;
                        Stab_R1_1s.Add(resOut.CHR_1.R, Stab_R1_1s.Size);
                        Stab_R2_1s.Add(resOut.CHR_2.R, Stab_R2_1s.Size);

                        var (_, __, ___, resRel1) = Stab_R1_1s.Values.StdDev_Avg_Reso(); // to ensure max 0.3 Reso(R) , limit to 0.3 below.
                        var (_, __1, ___1, resRel2) = Stab_R2_1s.Values.StdDev_Avg_Reso();
                        // Quality is the relative resolution of the 1 s buffer less 0.3, floored
                        // at 0.
                        resOut.CHR_1.QualR = Math.Max(0, resRel1 - 0.3);
                        resOut.CHR_2.QualR = Math.Max(0, resRel2 - 0.3);
                        if (Stab_R1_1s.Values.Count > 1)
                        {
                            double C1res = resOut.CHR_1.QualR; //ca 0.1 /0.3 (0.5 sec)
                            // Quality between 0 and 2 drops the two oldest 1 s values. This keeps
                            // the buffer from filling and so holds the channel non-green until the
                            // resolution settles.
                            if (C1res > 0.0 && C1res < 2)
                            {
                                Stab_R1_1s.RemoveOldest();
                                Stab_R1_1s.RemoveOldest();
                            }
                        }
                        if (Stab_R2_1s.Values.Count > 1)
                        {
                            double C2res = resOut.CHR_2.QualR;
                            if (C2res > 0.0 && C2res < 2)
                            {
                                Stab_R2_1s.RemoveOldest();
                                Stab_R2_1s.RemoveOldest();
                            }
                        }

                        // Stability colour comes from the quality less the checker's sigma
                        // allowance; a disabled channel or a not-full average is passed on to the
                        // colour mapping.
                        resOut.CHR_1.Stability = (resOut.CHR_1.QualR - Slc_R1.Qual_sigma).QualityColor_from_stdev(EnableR1, WR_AVG.AverageIsFull(10));
                        resOut.CHR_2.Stability = (resOut.CHR_2.QualR - Slc_R2.Qual_sigma).QualityColor_from_stdev(EnableR2, WR_AVG.AverageIsFull(10));
                        // Counts down once per report; the Sample branches act once it reaches
                        // zero or below.
                        ReportCnt--;
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            switch (State)
            {
                case WRMeasureStates.Show:
                    // In GoTap interval mode a requested tap skips the green check.
                    if (isAllGreen(resOut) || (NextTap && MeasureTime.Intervall_GoTap))
                    {
                        State = WRMeasureStates.Stable;
                        // Stable lasts a fixed delay from now before sampling begins.
                        Event_ticks = Rx_tick + MeasureTime.Stable2SampleDelay_ticks;
                    }
                    break;

                case WRMeasureStates.Stable:
                    if (Rx_tick >= Event_ticks || (NextTap && MeasureTime.Intervall_GoTap))
                    {
                        State = WRMeasureStates.Sample;
                        // A normal interval reports immediately; otherwise sampling waits
                        // StoreEvent_ReportTicks reports before the first store.
                        ReportCnt = MeasureTime.Intervall_Normal            // single
                            ? 0                                             // single: immediately
                            : MeasureTime.StoreEvent_ReportTicks;           // continuous: delayed report
                    }
                    break;

                case WRMeasureStates.Sample:
                    // Store decisions are made only on report samples; samples in between pass
                    // through unchanged.
                    if (resOut.MeasFlgs.bShow)
                    {
                        // Loss of stability sends the state back to Stable, unless a tap is
                        // pending or a first store has already been made.
                        if (!NextTap && !NoFallBack2Stable && !isAllGreen(resOut))
                        {
                            State = WRMeasureStates.Stable; // eg: Sum reversing switch operation
                            break;
                        }
                        if (SendFirstClearOnce)
                        {
                            // The first result after a hold clears earlier data unless in GoTap
                            // mode, where the tap changer does the clearing.
                            resOut.MeasFlgs.bClear = !MeasureTime.Intervall_GoTap;
                            resOut.MeasFlgs.bFirst = true;
                            SendFirstClearOnce = false;
                            if (MeasureTime is WRMeasureIntervall m)
                            {
                                DeviceControlDev.GetInstance().SendButton(m.isModeSingle ? NewSettingsButtonEventArgs.Buttoncontrol.Display : NewSettingsButtonEventArgs.Buttoncontrol.Print);
                            }
                        }

                        //============================================
                        if (StoreCnt < MeasureTime.NumOfStores)
                        {   // Sum reversing switch with 1Event (999,9125)
                            // Phase of the tick within one store period. For example, with rate
                            // 100, StoreEvent 10 and half 50 it is zero at ticks 1050, 2050 and so
                            // on, which syncs stores in fixed-time mode.
                            int t = (Rx_tick - MeasureTime.AverageTimeHalf_ticks) % (MeasureTime.ReportingRate_ticks * MeasureTime.StoreEvent_ReportTicks);
                            //Storewide Syncing with modulo for single intervallmode for backup --> (Rx_tick - MeasureTime.AverageTimeHalf_ticks) %
                            bool store = false;

                            // Stores immediately on a tap request, or in non-fixed GoTap interval
                            // mode once the report countdown has run out.
                            if (NextTap                                 // prio 0/1: override flag to store immediately
                                || (!ModeCont && !MeasureTime.FixIntervallTime // Not Continuous and not fixed Intervall mode
                                    && MeasureTime.Intervall_GoTap                     // Intervall mode only
                                    && ReportCnt <= 0                                  // nothing to do anymore
                                    ))
                            {
                                store = true;
                            }
                            else if (!ModeCont                        // Not Continuous and not fixed Intervall mode
                                && !MeasureTime.FixIntervallTime
                                && !MeasureTime.Intervall_GoTap       // Single mode only
                                && ReportCnt <= 0)

                            {
                                // Result after tap change : sync-store    ( (R1_stab_after_tap_ticks) 
                                if (!NoFallBack2Stable)
                                {
                                    // After the first store the wait becomes one and a half store
                                    // periods less the seconds already averaged. For example, 10 +
                                    // 5 - 4 gives 11 reports. Later stores wait a full period.
                                    int rep = MeasureTime.Round2sec(WR_AVG.NumOfValuesInAvgBuffer);
                                    ReportCnt = MeasureTime.StoreEvent_ReportTicks + (MeasureTime.StoreEvent_ReportTicks / 2) - rep;
                                }
                                else
                                {
                                    ReportCnt = MeasureTime.StoreEvent_ReportTicks;
                                }
                                NoFallBack2Stable = true;
                                store = true;
                            }
                            else if (!ModeCont                                    // Not Continuous mode
                                && MeasureTime.FixIntervallTime                // fixed time mode
                                && !MeasureTime.Intervall_GoTap                    // Single Intervall mode
                                && ReportCnt <= 0)
                            {
                                // MaxValue keeps the countdown from reaching zero again, so this
                                // branch runs only for the first store; later stores come from the
                                // modulo branch.
                                ReportCnt = int.MaxValue;
                                NoFallBack2Stable = true;
                                store = true;
                                RxTick1stIntervall = Rx_tick;
                            }
                            else if (!ModeCont                                    // Not Continuous mode
                                && MeasureTime.FixIntervallTime                // fixed time mode
                                && !MeasureTime.Intervall_GoTap                    // Single Intervall mode
                                && t == 0)
                            {
                                // Skips the sync point that falls within half an average of the
                                // first store.
                                store = (Rx_tick > RxTick1stIntervall + MeasureTime.AverageTimeHalf_ticks);
                            }

                            //============================================
                            if (store)
                            {
                                // Storing consumes a pending tap request and ends continuous mode.
                                NextTap = false;              // cancel 'store now'
                                ModeCont = false;             // cancel Timer mode
                                StoreCnt++;                   // count measurement 
                                resOut.MeasFlgs.bStore = true; // and initiate flag to store this measurement

                                if (StoreCnt >= MeasureTime.NumOfStores)       // n measurements done
                                {
                                    resOut.MeasFlgs.bLast = true;                // last intervall. nothing to do anymore
                                }
                                else
                                {
                                    // If more stores remain and the setup asks for it, the tap
                                    // changer is triggered and results are flagged as hold until
                                    // it finishes.
                                    if (MeasureTime.ChangeTap_after_Store)
                                    {
                                        DeviceControlDev.TapController.ActionAfterStore();
                                        State = WRMeasureStates.Hold;  // for a new measurement
                                        if (MeasureTime is WRMeasureIntervall)
                                        {
                                            DeviceControlDev.GetInstance().SendButton(NewSettingsButtonEventArgs.Buttoncontrol.None);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Once the store count is reached, every later report is flagged as
                            // last.
                            resOut.MeasFlgs.bLast = true;
                        }
                    }
                    break;

                case WRMeasureStates.Hold: //Wait for Tap-Change after Store, also Intervall
                    {
                        // Every sample is flagged as hold, and the stability buffers are cleared
                        // each time, so stability restarts after the hold.
                        resOut.MeasFlgs.bHold = true;  // please do not evaluate and update values. display "Hold. Do not use"
                        Stab_R___Clear();              // maybe not, because Tapchange only. Not after Reset!
                        // The hold ends only when the shared EndHold flag is set; the countdown
                        // restarts at a full store period and the average is emptied.
                        if (WRMeasureTime.EndHold)
                        {
                            ReportCnt = MeasureTime.StoreEvent_ReportTicks;
                            State = WRMeasureStates.Sample;  // back to valid measurement gathering, off Hold-Flag

                            WR_AVG.Clear();
                            if (MeasureTime is WRMeasureIntervall)
                            {
                                if (MeasureTime.Intervall_Normal)
                                {
                                    // do not use global function for creating 'clear-button', immediate with 'EndHold'. use internal flag for 'next result'
                                    SendFirstClearOnce = true;
                                }
                                //WR_10:Tap changer does clear
                                if (MeasureTime.Intervall_GoTap)
                                {
                                    resOut.MeasFlgs.bFirst = true;
                                    // In GoTap mode the flow returns to Show, so stability must be
                                    // regained before the next store.
                                    State = WRMeasureStates.Show;
                                    if (MeasureTime is WRMeasureIntervall m)
                                    {
                                        DeviceControlDev.GetInstance().SendButton(m.isModeSingle ? NewSettingsButtonEventArgs.Buttoncontrol.Display : NewSettingsButtonEventArgs.Buttoncontrol.Print);
                                    }
                                }
                            }
                        }
                        break;
                    }
                case WRMeasureStates.Hide:
                    break;
                case WRMeasureStates.Finish:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return resOut;
        }
        /// <summary>
        /// Called whenever MeasurementSetup is made. Clears all buffers,
        /// readjust all settings,...
        /// </summary>
        /// <param name="r1minlimit"></param>
        /// <param name="r2minlimit"></param>
        public void Restart(double r1minlimit, double r2minlimit)
        {
            // The limits are stored before Restart() runs, so the new slope checkers use them.
            R1MinLimit = r1minlimit;
            R2MinLimit = r2minlimit;
            Restart();
        }

        public void Restart()
        {
            StabShow_R1.Clear();
            StabShow_R2.Clear();
            StabShow_I1.Clear();
            StabShow_I2.Clear();
            // Reads StabAssist, so SetTimeStab must have supplied an assistant before any restart.
            Slc_R1 = new SlopeChecker(R1MinLimit, StabAssist.RelChange_rel) { Caption = "Slc_R1re" };
            Slc_R2 = new SlopeChecker(R2MinLimit, StabAssist.RelChange_rel) { Caption = "Slc_R2re" };
            Stab_R___Clear();
            WR_AVG.Clear();
            State = WRMeasureStates.Hide;
            OkCounter = 0;
            SendFirstClearOnce = false;
            NextTap = false;
            ModeCont = false;
            Flags.ClearAllFlags();
            Event_ticks = 0;
            Rx_tick = 0;
            ReportCnt = 0;
            StoreCnt = 0;
            NoFallBack2Stable = false;
        }
        public string AverageBufferInfo()
        {
            // Reports the buffered count followed by "F" when full or a space otherwise, e.g.
            // "37,F ".
            return $"{WR_AVG.NumOfValuesInAvgBuffer},{(WR_AVG.AverageIsFull() ? "F" : " ")} ";
        }

        /// <summary>
        /// States follow the measurement flow Hide, Show, Stable, Sample, with Hold between stores;
        /// nothing in NewResults enters Finish.
        /// </summary>
        public enum WRMeasureStates
        {
            Hide = 0,
            Show = 1,
            Stable = 2,
            Sample = 3,
            Finish = 4,
            Hold = 5,
        }
    }


    public class WRMuxMeasureSetup : mATOSCommand, ICaption
    {
        public WRMuxMeasureSetup(string name, string rel, string cmd) : base(name, cmd) { }
        /// <summary>
        /// Every command is sent with the "MMODEWR," prefix in front of the base command text.
        /// </summary>
        public override string Cmd => "MMODEWR," + base.Cmd;

        [return: NotNullIfNotNull("MeasMode")]
        public static WRMuxMeasureSetup Clone(mAtosMeasMode MeasMode) => MeasMode == null ? null : new WRMuxMeasureSetup(MeasMode.Caption, "", MeasMode.Config);
        /// <summary>
        /// Presets whose captions name the mux routing and whose last argument is the configuration
        /// code.
        /// </summary>
        public static readonly WRMuxMeasureSetup MuxTR_Idle = new WRMuxMeasureSetup("Idle ", "[]  ", "T___");
        public static readonly WRMuxMeasureSetup MuxTR_TR_Hhl = new WRMuxMeasureSetup("TR H hl", "[TR H]", "THhl");
        public static readonly WRMuxMeasureSetup MuxTR_TR_Llh = new WRMuxMeasureSetup("TR L lh", "[TR L]", "TLlh");
        public static readonly WRMuxMeasureSetup MuxTR_TR_Hhp = new WRMuxMeasureSetup("TR H hlp", "[TR Hp]", "THhp");
        public static readonly WRMuxMeasureSetup MuxTR_TR_Llp = new WRMuxMeasureSetup("TR L lhp", "[TR Lp]", "TLlp");
        public static readonly WRMuxMeasureSetup MuxTR_TR_Z_H = new WRMuxMeasureSetup("TR Z H ", "[Z H]  ", "TZH");
        public static readonly WRMuxMeasureSetup MuxTR_TR_Z_L = new WRMuxMeasureSetup("TR Z L ", "[Z L]  ", "TZL");

        //For Interactive Testcommands
        public static readonly WRMuxMeasureSetup Mux_Idle = new WRMuxMeasureSetup("Idle ", "[]  ", "idle");
        public static readonly WRMuxMeasureSetup MuxWR_Idle = new WRMuxMeasureSetup("Idle ", "[]  ", "W___");
    }
}
