/*
 * Builds the command objects that configure a transformer-ratio and impedance measurement. Each
 * object is an mATOSCommand with a caption and a command string, and most are kept as static
 * presets. TRMeasureParameter collects one of each kind and queues them in a fixed order.
 * Composite setups run their parts in turn and fold the replies into one Ok or Fail. TRMeasureTime
 * turns millisecond settings into sample counts, a caption and per-result flags. It also keeps one
 * static signal level, shared by every timing instance, that adds extra averaging samples for weak
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;

using Peldetix.Device.Driver.Lib.Extensions.Queue;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;

using static Peldetix.Device.Driver.DrabeDex.Devices.TRMeasureTime;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Bundles one selection per setting for a measurement. The settings are copied with
    /// ShallowCopy, reset with Invalidate and turned into a command sequence with EnqueueCommands.
    /// </summary>
    public class TRMeasureParameter
    {
        public TRFrequency Freq;
        public TRMeasureMode TRMeasMode;
        public TRTestVoltage TRTestVolt;
        public TRMeasureSetup TRMeasureSetup;
        public TRGainModeN GainN;
        public TRGainModeX GainX;
        public TRGainModeI GainI;
        public TRNorInvMode TRNorInv;
        public TRMeasureTime MeasureTime;

        public mAtosGoStep GoStep;
        public mAtosGoParameter GoParameter;

        public mAtosCaption Caption;

        public TRFrequencySweep FrequencySweep;

        public TRPhaseDisplacement PhaseDisplacement;

        public DeviceControlDev.TapControllerParameter TapControllerParameter;

        public WRTempCalc TempCalc;

        public TRMeasureParameter()
        {
            Invalidate();
        }

        /// <summary>
        /// MemberwiseClone copies only the field references, so the copy and the original share the
        /// same command objects. The presets are static and shared in any case.
        /// </summary>
        public TRMeasureParameter ShallowCopy()
        {
            return (TRMeasureParameter)this.MemberwiseClone();
        }

        /// <summary>
        /// Returns every queued setting to a known starting value. GoStep, FrequencySweep,
        /// PhaseDisplacement and TapControllerParameter are left as they are. TRMeasMode,
        /// TRTestVolt and Freq are cleared to null.
        /// </summary>
        public void Invalidate()
        {
            TRMeasMode = null;
            MeasureTime = TRMeasureTime.SingleNormal;
            TRTestVolt = null;
            Freq = null;
            GainN = TRGainMode.GainN_unkn;
            GainX = TRGainMode.GainX_unkn;
            GainI = TRGainMode.GainI_unkn;
            TRMeasureSetup = TRMeasureSetup.unkn;
            // The caption is rebuilt from an empty string rather than shared, so each parameter
            // set has its own caption object.
            Caption = new mAtosCaption("");

            TRNorInv = TRNorInvMode.NorInv_Auto;
            GoParameter = mAtosGoParameter.Go_A;
            TempCalc = WRTempCalc.WRTemp_None;
        }

        /// <summary>
        /// Queues the settings in this order, with timing first and the setup before voltage and
        /// frequency. Any change to the order changes the sequence of commands. TRMeasMode, GoStep,
        /// FrequencySweep, PhaseDisplacement and TapControllerParameter are not queued here.
        /// </summary>
        public void EnqueueCommands(Queue<mATOSCommand> qu)
        {
            qu.EnqueueNZ(MeasureTime);
            qu.EnqueueNZ(TRMeasureSetup);
            qu.EnqueueNZ(TRTestVolt);
            qu.EnqueueNZ(Freq);
            qu.EnqueueNZ(GainN);
            qu.EnqueueNZ(GainX);
            qu.EnqueueNZ(GainI);
            qu.EnqueueNZ(GoParameter);
            qu.EnqueueNZ(Caption);
            qu.EnqueueNZ(TRNorInv);
            qu.EnqueueNZ(TempCalc);
        }
    }
    /// <summary>
    /// Groups a multiplexer setting, a relay mode, a measure mode and a device mode, plus optional
    /// H and X relays, into one setup that is executed as a unit.
    /// </summary>
    public class TRMeasureSetup : mATOSCommand, ICaption
    {
        public WRMuxMeasureSetup TRMux;
        public TRMeasureModeRel TRRel;
        public TRMeasureMode TRMode;
        public mAtosMeasMode mAtosMode;





        public WRRelaisH RelaisH;
        public WRRelaisX RelaisX;

        public TRMeasureSetup(string name, WRMuxMeasureSetup wrmux, TRMeasureModeRel rel, TRMeasureMode mode, mAtosMeasMode matosMode) : base(name, "")
        {
            TRMux = wrmux;
            TRRel = rel;
            TRMode = mode;
            mAtosMode = matosMode;

        }
        /// <summary>
        /// Takes the four parts from an existing setup and adds relays built from the two strings,
        /// so a preset can be reused with different relay positions.
        /// </summary>
        public TRMeasureSetup(TRMeasureSetup setup, string RelH, string RelL)
        {
            TRMux = setup.TRMux;
            TRRel = setup.TRRel;
            TRMode = setup.TRMode;
            mAtosMode = setup.mAtosMode;
            RelaisH = new WRRelaisH(RelH);
            RelaisX = new WRRelaisX(RelL);
        }

        /// <summary>
        /// All four parts must be non-null, while the relays are optional. Because `done &amp;=
        /// call` always evaluates the call, every part is sent even after an earlier part fails.
        /// The result is Fail if any part did not answer Ok.
        /// </summary>
        public RYI_Responds ExecCommand()
        {
            bool done = true;
            done &= TRMux.ExecCommand().IfOk();
            done &= TRRel.ExecCommand().IfOk();
            done &= TRMode.ExecCommand().IfOk();
            done &= mAtosMode.ExecCommand().IfOk();

            if (RelaisH != null)
            {
                done &= RelaisH.ExecCommand(WRRelais.RelInv.normal).IfOk();
            }
            if (RelaisX != null)
            {
                done &= RelaisX.ExecCommand(WRRelais.RelInv.normal).IfOk();
            }
            if (done)
            {
                return RYI_Responds.cRYI_Ok;
            }
            return RYI_Responds.cRYI_Fail;
        }

        public override string ToString()
        {
            return Caption;
        }

        /// <summary>
        /// Gives the six part captions separated by commas, with an empty field for each missing
        /// part. A setup without relays ends in ",,".
        /// </summary>
        public string ToStringLong()
        {
            var s = new StringBuilder();
            s.AppendFormat("{0}", TRMux?.Caption);
            s.AppendFormat(",{0}", TRRel?.Caption);
            s.AppendFormat(",{0}", TRMode?.Caption);
            s.AppendFormat(",{0}", mAtosMode?.Caption);
            s.AppendFormat(",{0}", RelaisH?.Caption);
            s.AppendFormat(",{0}", RelaisX?.Caption);
            return s.ToString();
        }

        /// <summary>
        /// Looks only at the multiplexer and the measure mode. The relay mode, the device mode and
        /// the relays are ignored. Open and Calib pass identical mux and mode objects and differ
        /// only in caption.
        /// </summary>
        public bool CompareEquals(TRMeasureSetup cmp)
        {
            return (TRMux.CompareEquals(cmp.TRMux)
            && TRMode.CompareEquals(cmp.TRMode));
        }

        public static readonly TRMeasureSetup Open = new TRMeasureSetup("Open ", WRMuxMeasureSetup.MuxTR_Idle, TRMeasureModeRel.Calib, TRMeasureMode.Ratio, mAtosMeasMode.T_idle);
        public static readonly TRMeasureSetup Calib = new TRMeasureSetup("Calib ", WRMuxMeasureSetup.MuxTR_Idle, TRMeasureModeRel.Calib, TRMeasureMode.Ratio, mAtosMeasMode.T_idle);
        public static readonly TRMeasureSetup Calib_HiZ = new TRMeasureSetup("Calib HiZ", WRMuxMeasureSetup.MuxTR_Idle, TRMeasureModeRel.Calib, TRMeasureMode.RatioHiZ, mAtosMeasMode.T_idle);
        public static readonly TRMeasureSetup TR_H_hl = new TRMeasureSetup("TR H hl", WRMuxMeasureSetup.MuxTR_TR_Hhl, TRMeasureModeRel.Meas, TRMeasureMode.Ratio, mAtosMeasMode.T_Hhl);
        public static readonly TRMeasureSetup TR_L_hl = new TRMeasureSetup("TR L hl ", WRMuxMeasureSetup.MuxTR_TR_Llh, TRMeasureModeRel.Meas, TRMeasureMode.Ratio, mAtosMeasMode.T_Llh);
        public static readonly TRMeasureSetup TR_H_hp = new TRMeasureSetup("TR H hp", WRMuxMeasureSetup.MuxTR_TR_Hhp, TRMeasureModeRel.Meas, TRMeasureMode.Ratio, mAtosMeasMode.T_Hhp);
        public static readonly TRMeasureSetup TR_L_lp = new TRMeasureSetup("TR L lp", WRMuxMeasureSetup.MuxTR_TR_Llp, TRMeasureModeRel.Meas, TRMeasureMode.Ratio, mAtosMeasMode.T_Llp);
        public static readonly TRMeasureSetup Imp_H =   new TRMeasureSetup("Imp H ", WRMuxMeasureSetup.MuxTR_TR_Z_H, TRMeasureModeRel.Meas, TRMeasureMode.Imp,mAtosMeasMode.T_ZH);
        public static readonly TRMeasureSetup Imp_L =   new TRMeasureSetup("Imp L ", WRMuxMeasureSetup.MuxTR_TR_Z_L, TRMeasureModeRel.Meas, TRMeasureMode.Imp, mAtosMeasMode.T_ZL);
        public static readonly TRMeasureSetup Imp_HiZ =   new TRMeasureSetup("Imp HiZ", WRMuxMeasureSetup.MuxTR_TR_Z_H, TRMeasureModeRel.Meas, TRMeasureMode.ImpHiZ, mAtosMeasMode.T_ZH);
        public static readonly TRMeasureSetup TR_Hh_HiZ = new TRMeasureSetup("TR Hh HiZ", WRMuxMeasureSetup.MuxTR_TR_Hhl, TRMeasureModeRel.Calib_X, TRMeasureMode.RatioHiZ, mAtosMeasMode.T_Hhl);
        /// <summary>
        /// All four parts are null here, so this value serves only as a placeholder caption "??".
        /// </summary>
        public static readonly TRMeasureSetup unkn = new TRMeasureSetup("??", null, null, null, null);
        public static readonly TRMeasureSetup TEST = new TRMeasureSetup("TEST   ", WRMuxMeasureSetup.MuxTR_Idle, TRMeasureModeRel.Calib, TRMeasureMode.Ratio, mAtosMeasMode.idle);

        /// <summary>
        /// The selectable list leaves out Open, unkn and TEST.
        /// </summary>
        public static readonly TRMeasureSetup[] All = new TRMeasureSetup[] { Calib, Calib_HiZ, TR_H_hl, TR_L_hl, TR_H_hp, TR_L_lp, Imp_H, Imp_HiZ, Imp_L, TR_Hh_HiZ };
    }



    public class TRMeasureModeRel : mATOSCommand, ICaption
    {

        public string Rel;

        public TRMeasureModeRel(string name, string Rel, string cmd) : base(name, cmd)
        {
            this.Rel = Rel;
        }

        public static readonly TRMeasureModeRel Meas = new TRMeasureModeRel("Meas ", "[Meas]  ", "gsrmes");
        public static readonly TRMeasureModeRel Calib = new TRMeasureModeRel("Calib ", "[Cal]  ", "gsrcalHX");

        public static readonly TRMeasureModeRel Calib_H = new TRMeasureModeRel("CalH ", "[CalH]  ", "gsrcalH");
        public static readonly TRMeasureModeRel Calib_X = new TRMeasureModeRel("CalX ", "[CalX]  ", "gsrcalX");
        /// <summary>
        /// Only Meas and Calib are offered in the list. Calib_H and Calib_X are used directly, as
        /// in TR_Hh_HiZ.
        /// </summary>
        public static readonly TRMeasureModeRel[] All = new TRMeasureModeRel[] { Meas, Calib };
    }

    /// <summary>
    /// Pairs a device measure mode with optional H and X relays. It is built from a mode alone or
    /// from an existing setup with new relays.
    /// </summary>
    public class WRMeasureSetup : mATOSCommand, ICaption
    {





        public mAtosMeasMode mAtosMode;

        public WRRelaisH RelaisH;
        public WRRelaisX RelaisX;
        public WRMeasureSetup(string name, mAtosMeasMode mAtosMode, WRRelaisH RelH, WRRelaisX RelX) : base(name, "")
        {

            this.mAtosMode = mAtosMode;
            this.RelaisH = RelH;
            this.RelaisX = RelX;
        }
        /// <summary>
        /// Takes its caption from the mode's caption.
        /// </summary>
        public WRMeasureSetup(mAtosMeasMode mAtosMode, WRRelaisH RelH, WRRelaisX RelX) : this(mAtosMode.Caption, mAtosMode, RelH, RelX)
        {
        }

        public WRMeasureSetup(WRMeasureSetup setup, WRRelaisH RelH, WRRelaisX RelX) : this(setup.Caption, setup.mAtosMode, RelH, RelX)
        {

        }
        public WRMeasureSetup(WRMeasureSetup setup, string RelH, string RelX) : this(setup, new WRRelaisH(RelH), new WRRelaisX(RelX))
        {

        }

        /// <summary>
        /// The mode's reply is checked with IfTerminator, while the relays are checked with IfOk.
        /// Every present part is still executed before the combined result is returned.
        /// </summary>
        public RYI_Responds ExecCommand()
        {
            bool done = true;
            done &= mAtosMode.ExecCommand().IfTerminator();

            if (RelaisH != null)
            {
                done &= RelaisH.ExecCommand(WRRelais.RelInv.normal).IfOk();
            }
            if (RelaisX != null)
            {
                done &= RelaisX.ExecCommand(WRRelais.RelInv.normal).IfOk();
            }
            if (done)
            {
                return RYI_Responds.cRYI_Ok;
            }
            return RYI_Responds.cRYI_Fail;
        }
        public override string ToString()
        {
            return Caption;
        }

        /// <summary>
        /// Each field is prefixed with a comma, so the text starts with ",".
        /// </summary>
        public string ToStringLong()
        {
            var s = new StringBuilder();
            s.AppendFormat(",{0}", mAtosMode?.Caption);
            s.AppendFormat(",{0}", RelaisH?.Caption);
            s.AppendFormat(",{0}", RelaisX?.Caption);
            return s.ToString();
        }

        /// <summary>
        /// Two setups count as equal when their modes match, whatever relays they carry.
        /// </summary>
        public bool CompareEquals(WRMeasureSetup cmp)
        {
            return (mAtosMode.CompareEquals(cmp.mAtosMode));
        }
    }

    /// <summary>
    /// A measure mode command carries two flags. isImp marks impedance measurements and
    /// isHighImpHinput marks the high-impedance H input.
    /// </summary>
    public class TRMeasureMode : mATOSCommand, ICaption
    {

        public string Rel;
        public bool isImp;
        public bool isHighImpHinput;
        public TRMeasureMode(string name, string Rel, string cmd) : base(name, cmd)
        {

            this.Rel = Rel;
        }

        public static readonly TRMeasureMode Ratio = new TRMeasureMode("TR ", "[TR]  ", "gM_UU");
        public static readonly TRMeasureMode Imp = new TRMeasureMode("Imp ", "[Imp]  ", "gM_UI") { isImp=true};
        public static readonly TRMeasureMode RatioHiZ = new TRMeasureMode("TR HiImp", "[TRHiZ]  ", "gM_UUH") { isHighImpHinput = true };
        public static readonly TRMeasureMode ImpHiZ = new TRMeasureMode("HiImp", "[HImp]  ", "gM_UIH") { isImp = true, isHighImpHinput = true };

        /// <summary>
        /// RatioHiZ is not in this list.
        /// </summary>
        public static readonly TRMeasureMode[] All = new TRMeasureMode[] { Ratio, Imp, ImpHiZ };

    }




    /// <summary>
    /// Holds a timing preset. It stores the run mode, the measuring and averaging times, the
    /// sampling interval and a filter, and derives the sample counts, caption and result command
    /// from them.
    /// </summary>
    public class TRMeasureTime : mATOSCommand
    {


        /// <summary>
        /// The non-zero values are character codes.
        /// </summary>
        public enum eMeasMode
        {
            INIT = 0,
            Cont = 'C',
            Single = 'S',
            Intervall = 'I',
            NoChange = '-'
        }

        /// <summary>
        /// Parmeter für das Kommando "Get Result - tp"
        /// Dieser Code kann in einer Pause (>0.1s) von der Device übergeben werden, ohne das Zeiten bzw. der Responds beeinflusst wird.
        /// </summary>

        public enum eRX_SmplTime
        {
            /// <summary>
            /// Negative values count 100 ms steps and positive values count whole seconds.
            /// HostAverageTime picks one from a sampling interval.
            /// </summary>
            RX_1x100ms = -1,
            RX_2x100ms = -2,
            RX_5x100ms = -5,
            RX_10x100ms = -10,
            RX_1x1s = 1,
            RX_2x1s = 2
        }

        public enum eUxVoltage
        {
            init = 0,
            normal =1,
            med=2,
            low=3,
            
        }
        public const int AVERAGE_TIME_SHORT = 2000;
        public const int AVERAGE_TIME_NORMAL = 4000;
        public const int AVERAGE_TIME_LONG = 8000;

        /// <summary>
        /// The interval between samples in milliseconds, used as the divisor for every count.
        /// </summary>
        public int SamplingRate { get; private set; }

        public int MeasTime_ms { get; private set; }
        public int AverageTime_ms { get; private set; }
        public eMeasMode Mode { get; private set; }

        int _meas_cnt;
        int _avg_cnt;
        int _meas_add_cnt;
        int _avg_add_cnt;
        /// <summary>
        /// Measuring runs at least as long as the averaging window, plus two more samples.
        /// SingleNormal (4000/4000 ms at 1000 ms) gives max(4, 4) + 2 = 6. ContNormal (15000/4000)
        /// gives max(15, 4) + 2 = 17.
        /// </summary>
        public int Meas_cnt { get => Math.Max(_meas_cnt, _avg_cnt + _avg_add_cnt)+_meas_add_cnt; }
        /// <summary>
        /// The base averaging count plus the extra samples added by SetDynamicAverageSize.
        /// </summary>
        public int Avg_cnt { get => _avg_cnt + _avg_add_cnt; }
        public TRTPFilter AddMainTPFilter { get; private set; }
 
        /// <summary>
        /// These interval fields are public and are not set in this class. Measureflags reads
        /// Interval_first_ms.
        /// </summary>
        public int Interval_cnt_next;
        public int Interval_ms;
        public int Interval_first_ms;

        public bool BNext { get; private set; }

        /// <summary>
        /// Leaves the measuring time at 0, so UpdateSettings derives it from the mode.
        /// </summary>
        public TRMeasureTime(eMeasMode mode) : this(mode, 0, 4000, TRTPFilter.TP_No, 1000)
        {

        }

        /// <summary>
        /// Keeps the timing from the base constructor and replaces the caption with "Next" when the
        /// flag is set.
        /// </summary>
        public TRMeasureTime(eMeasMode mode, bool Next) : this(mode)
        {
            BNext = Next;
            if (Next) Set("Next");
        }

        public eRX_SmplTime RX_SmplTime { get; private set; } = eRX_SmplTime.RX_1x1s;

        public TRMeasureTime(eMeasMode mode, int MeasTime_ms, int avgTime_ms, TRTPFilter filter, int SamplingRate = 1000)
        {
            UpdateSettings(mode, MeasTime_ms, avgTime_ms, filter, SamplingRate);
        }

        public TRMeasureTime(eMeasMode newmode, TRMeasureTime timing) : this(newmode, timing.MeasTime_ms, timing.AverageTime_ms, timing.AddMainTPFilter, timing.SamplingRate)
        {

        }

        public TRMeasureTime(TRTPFilter filter, TRMeasureTime alt) : this(alt.Mode, alt.MeasTime_ms, alt.AverageTime_ms, filter, alt.SamplingRate)
        {

        }

        private void UpdateSettings(TRMeasureTime newsettings)
        {
            UpdateSettings(newsettings.Mode, newsettings.MeasTime_ms, newsettings.AverageTime_ms, newsettings.AddMainTPFilter, newsettings.SamplingRate);
        }

        /// <summary>
        /// A null mode or time keeps the current value, while the sampling interval and filter are
        /// always replaced. samplingRate must be non-zero because both counts divide by it.
        /// </summary>
        private void UpdateSettings(eMeasMode? mode, int? measTime_ms, int? avgTime_ms, TRTPFilter filter, int samplingRate)
        {
            if (mode.HasValue)
            {
                Mode = mode.Value;
            }
            if (measTime_ms.HasValue)
            {
                MeasTime_ms = measTime_ms.Value;
            }
            if (avgTime_ms.HasValue)
            {
                AverageTime_ms = avgTime_ms.Value;
            }
            SamplingRate = samplingRate;
            RX_SmplTime = HostAverageTime(samplingRate);
            AddMainTPFilter = filter;
            // A measuring time of zero or less becomes the averaging time in Single mode and
            // int.MaxValue in other modes. With int.MaxValue the Cont count becomes 2147483, and
            // adding two does not overflow.
            if (MeasTime_ms <=0) {

                if (Mode == eMeasMode.Single)
                {
                    MeasTime_ms = AverageTime_ms;
                }
                else
                {
                    MeasTime_ms = int.MaxValue;
                }

            } else 
            { 
                MeasTime_ms=MeasTime_ms;
            }


            // Integer division drops any part of an interval. For example, 4500 ms at 1000 ms
            // gives 4 samples.
            _meas_cnt = MeasTime_ms / SamplingRate;
            _avg_cnt =  AverageTime_ms / SamplingRate;
            _meas_add_cnt = 2;
            _avg_add_cnt = 0;
            // Builds the caption from the mode. SingleNormal reads "Single(4.0s)". Subclasses may
            // overwrite the caption after this step.
            switch (Mode)
            {
                case eMeasMode.Intervall:
                    Set($"Interval({_meas_cnt}x{MeasTime_ms * 0.001f:F1}s)");
                    break;
                case eMeasMode.Cont:
                    Set("Cont");
                    break;
                case eMeasMode.Single:
                    Set($"Single({MeasTime_ms * 0.001f:F1}s)");
                    break;
                case eMeasMode.NoChange:
                    Set($"{MeasTime_ms * 0.001f:F1}s");
                    break;
                default:
                    Set("?");
                    break;
            }
            // Each construction or update resets the shared static level, so the next
            // SetDynamicAverageSize call always reports a change.
            ActualUxVoltage = eUxVoltage.init;
        }

        /// <summary>
        /// Below 900 ms the result counts 100 ms steps as a negative value: 200 gives -1*200/100 =
        /// -2 (RX_2x100ms) and 150 gives -1. From 900 ms up the result is whole seconds, so 1000
        /// gives 1 and 1999 gives 1.
        /// </summary>
        public eRX_SmplTime HostAverageTime(int RXSamplingTime_ms) { 

            if(RXSamplingTime_ms < 900)
            {
                return (eRX_SmplTime)((int)eRX_SmplTime.RX_1x100ms * RXSamplingTime_ms / 100);
            } else
            {
                return (eRX_SmplTime)(RXSamplingTime_ms / 1000);
            }
        }
        /// <summary>
        /// Joins the filter command and the numeric sampling code, for example "&lt;filter cmd&gt;
        /// 1" for a 1000 ms interval.
        /// </summary>
        public string GetResultCmd { get => $"{AddMainTPFilter.Cmd} {(int)RX_SmplTime}"; }


        /// <summary>
        /// bShow is set once the elapsed time reaches Interval_first_ms. Only Single mode sets
        /// bLast and bStore. They turn on when the measuring time has passed and the average group
        /// is full, so a late-filling average delays the final result.
        /// </summary>
        public mAtosMeasurementFlgs Measureflags(int TimeRel_ms, DeviceControlDev.TRAvgDataGrp avg)
        {
            mAtosMeasurementFlgs mfl = new mAtosMeasurementFlgs()
            {
                bFirst = false,
                bShow = TimeRel_ms >= Interval_first_ms
            };

            switch (Mode)
            {
                case eMeasMode.Intervall:
                    {
                        break;
                    }

                case eMeasMode.Single:
                    {
                        mfl.bLast = TimeRel_ms >= MeasTime_ms && avg.AverageIsFull();
                        mfl.bStore = mfl.bLast;
                        break;
                    }
            }

            return mfl;

        }

      

        /// <summary>
        /// Sends nothing and reports Ok. The timing is used through its fields and GetResultCmd.
        /// </summary>
        public RYI_Responds ExecCommand()
        {
            return RYI_Responds.cRYI_Ok;
        }



        public static readonly TRMeasureCont ContShort = new TRMeasureCont("Cont A2", 15000, 2000, TRTPFilter.TP_No);
        public static readonly TRMeasureCont ContNormal = new TRMeasureCont("Cont A4", 15000, 4000, TRTPFilter.TP_No);
        public static readonly TRMeasureCont ContLong = new TRMeasureCont("Cont A8", 15000, 8000, TRTPFilter.TP5_0Hz8);

        /// <summary>
        /// GoCont copies ContNormal, so it must stay declared after ContNormal because static
        /// fields initialize in textual order.
        /// </summary>
        public static readonly TRMeasureNext GoNext = new();
        public static readonly TRMeasureSingleCont GoCont = new TRMeasureSingleCont();
        public static readonly TRMeasureSingle SingleShort = new TRMeasureSingle(2000, 2000, TRTPFilter.TP_No, 1000);
        public static readonly TRMeasureSingle SingleNormal = new TRMeasureSingle(4000, 4000, TRTPFilter.TP_No, 1000); 
        public static readonly TRMeasureSingle SingleLong = new TRMeasureSingle(8000, 8000, TRTPFilter.TP5_0Hz8, 1000);

        public static readonly TRMeasureTime Normal = new TRMeasureTime(eMeasMode.NoChange, 4000, 4000, TRTPFilter.TP_No, 1000);

        public static readonly TRMeasureTime[] All_Single = new TRMeasureTime[] { SingleNormal, SingleLong, };
        public static readonly TRMeasureTime[] All_SingleCont = new TRMeasureTime[] {SingleNormal, SingleLong, ContNormal, ContLong, };

        /// <summary>
        /// Static, so one level is shared by all timing instances, while the extra count it sets
        /// belongs to the instance that was called.
        /// </summary>
        public static  eUxVoltage ActualUxVoltage { get;private set; }

        public static void ReInit()
        {
            ActualUxVoltage = eUxVoltage.init;
        }

        /// <summary>
        /// Sorts the absolute input into low (below 0.001), med (below 0.01) or normal. Only when
        /// the level changes does it set the extra averaging count to 4, 2 or 0 and report the new
        /// Avg_cnt. For example, -0.005 is med, so SingleNormal reports 4 + 2 = 6.
        /// </summary>
        public void SetDynamicAverageSize(double In, Action<int> QualChangedAction)
        {
           double Into = Math.Abs(In);
            eUxVoltage lvl = eUxVoltage.normal;

            if (Into < 0.001) lvl = eUxVoltage.low; 
            else if (Into < 0.01) lvl = eUxVoltage.med; 
            //else normal
            if (lvl != ActualUxVoltage)
            {
                ActualUxVoltage = lvl;

                switch (lvl) { 

                    case eUxVoltage.low:
                        this._avg_add_cnt = 4 * 1;
                        break;
                    case eUxVoltage.med:
                        this._avg_add_cnt = 2 * 1;
                        break;
                    case eUxVoltage.normal:
                        this._avg_add_cnt = 0 * 1;
                        break;
                    default:
                        this._avg_add_cnt = 2 * 1;
                        break;

                }

                QualChangedAction.Invoke(this.Avg_cnt);

            }


        }

    }


    /// <summary>
    /// A Cont timing whose caption is the given name instead of "Cont".
    /// </summary>
    public class TRMeasureCont : TRMeasureTime
    {
        public TRMeasureCont(string Caption, int MeasTime_ms, int avgTime, TRTPFilter filter, int SamplingRate = 1000) : base(eMeasMode.Cont, MeasTime_ms, avgTime, filter, SamplingRate:SamplingRate)
        {
            Set(Caption);
        }

        /// <summary>
        /// Copies all timing values from the given preset and switches the mode to Cont.
        /// </summary>
        public TRMeasureCont(TRMeasureTime old) : base(eMeasMode.Cont,  old)
        {

        }
    }

    public class TRMeasureSingleCont : TRMeasureCont
    {
        /// <summary>
        /// Uses ContNormal's timing, so ContNormal must already be initialized.
        /// </summary>
        public TRMeasureSingleCont() : base(TRMeasureTime.ContNormal)
        {
            Set("GoCont");
        }
    }

    public class TRMeasureSingle : TRMeasureTime
    {
        public TRMeasureSingle(int MeasTime_ms, int avgTime_ms, TRTPFilter filter, int SamplingRate = 1000) : base(eMeasMode.Single, MeasTime_ms, avgTime_ms, filter, SamplingRate:SamplingRate)
        {


        }

        public TRMeasureSingle(TRMeasureTime old) : base(eMeasMode.Single, old)
        {


        }
    }

    public class TRMeasureNext : TRMeasureTime
    {
        /// <summary>
        /// A Cont timing with default values and the Next flag set, captioned "Next".
        /// </summary>
        public TRMeasureNext() : base(eMeasMode.Cont, true)
        {
        }
    }
    /// <summary>
    /// Selects normal, inverted or automatic polarity through a "tNORINV" command. The caption
    /// shows the pattern.
    /// </summary>
    public class TRNorInvMode : mATOSCommand, ICaption
    {

        public string Rel;
        public TRNorInvMode(string caption, string Rel, string cmd) : base(caption, cmd)
        {

            this.Rel = Rel;
        }

        public override void ExecResp(RYI_Responds rsp)
        {
            base.ExecResp(rsp);
        }

        public static readonly TRNorInvMode NorInv_Normal = new TRNorInvMode("====", "", "tNORINV =");
        public static readonly TRNorInvMode NorInv_Invers = new TRNorInvMode("XXXX", "", "tNORINV x");
        public static readonly TRNorInvMode NorInv_Auto = new TRNorInvMode("=X=X", "", "tNORINV a");


        public static readonly TRNorInvMode[] AllModes = new TRNorInvMode[] { NorInv_Normal, NorInv_Invers, NorInv_Auto };

    }



    /// <summary>
    /// Raises ExcOvercurrent when two results in a row have a relative current of 1.05 or more. A
    /// reading below 1.05 resets the count, and a null result changes nothing. The sequence 1.1,
    /// 1.2 throws on the second reading, while 1.1, 1.0, 1.1 does not throw.
    /// </summary>
    public class TROvercurrent
    {
        private int Counter;

        public void Reset()
        {
            Counter = 0;
        }
        public void Check(GotResultTR resTR)
        {
            if (resTR == null)
            {
                return;
            }
            if (resTR.ItrmsRel < 1.05)
            {
                Counter = 0;
            }
            else
            {
                Counter += 1;
            }

            // The counter is not cleared when the exception is thrown. After it fires, each
            // further high reading throws again until a low reading or Reset clears it.
            if (Counter > 1)
            {
                throw new ExcOvercurrent();
            }
        }

    }

    public class TRPhaseDisplacement : mATOSCommand
    {
        public double Angle_deg { get; }
        /// <summary>
        /// Converts degrees to radians, so 90 gives π/2.
        /// </summary>
        public double Angle_rad => Angle_deg * Math.PI / 180;

        public TRPhaseDisplacement(string angle) : base($"Angle {angle}")
        {
            // The text is parsed in the invariant culture. If parsing fails, the angle stays 0
            // while the caption still shows the text.
            if (Double.TryParse(angle, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double actAngle))
            {
                Angle_deg = actAngle;
            }

        }
        public TRPhaseDisplacement(double angle):base($"Angle {angle}")
        {
            Angle_deg = angle;
        }

    }

    /// <summary>
    /// A test frequency held in millihertz, so fractional hertz survive as integers.
    /// </summary>
    public class TRTestFreq : mATOSCommand, ICaption
    {
        public int Freq_mHz;

        public TRTestFreq(int Freq_mHz, string Caption) : base(Caption, null)
        {
            this.Freq_mHz = Freq_mHz;
        }

        public TRTestFreq(int Freq_mHz) : base("", null)
        {
            set(Freq_mHz);


        }

        private void set(int freq_mHz)
        {
            Freq_mHz = freq_mHz;
            // For 55000 mHz the caption is "55 Hz" and the command is "tf,55000".
            Set($"{Freq_mHz * 0.001f:F0} Hz", $"tf,{Freq_mHz:F0}");
        }

        /// <summary>
        /// Accepts text such as "50 Hz": "Hz" is removed, the rest is trimmed and then parsed with
        /// the current culture. Empty text gives 0, and text that cannot be parsed gives 50 Hz.
        /// </summary>
        public TRTestFreq(string FreqHz)
        {
            try
            {
                if (string.IsNullOrEmpty(FreqHz))
                {
                    set(0);
                }
                else
                {
                    // Adding 0.5 before truncating rounds to the nearest millihertz, so "49.99"
                    // gives 49990.
                    var freq = Convert.ToSingle(FreqHz.Replace("Hz", "").Trim());
                    set((int)((freq * 1000) + 0.5f));
                }
            }
            catch
            {
                set(50000);
            }
        }

        public float AsHertz { get => Freq_mHz * 0.001f; }

        /// <summary>
        /// Returns the object itself if it is already a frequency. Otherwise it parses the object's
        /// text, as for a list entry.
        /// </summary>
        public static TRTestFreq Verify(object cbx)
        {
            switch (cbx)
            {
                case TRTestFreq freq:

                    return freq;
                default:

                    return new TRTestFreq(cbx.ToString());
            }
        }
        public static TRTestFreq TRTestFreq_55Hz = new TRTestFreq(1000 * 55);

        public override void ExecResp(RYI_Responds rsp)
        {
            // Reply codes 1 and 13 are accepted silently. Any other code goes to the base handler
            // and then raises ExcWrongParameter.
            switch (rsp.Code)
            {
                case 1:
                case 13:
                    return;
                default:
                    {
                        base.ExecResp(rsp);
                        throw new ExcWrongParameter();
                    }
            }
        }

        /// <summary>
        /// Frequencies with the same millihertz value hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Freq_mHz;
        }
    }

    /// <summary>
    /// Pairs a test with an optional frequency. The one-argument constructor leaves Freq null.
    /// </summary>
    public class TRTestParameter
    {
        public ParaTest Test;
        public TRFrequency Freq;
        public int Tag;

        public bool? NorInvAuto;

        public TRTestParameter(ParaTest test, TRFrequency freq)
        {
            Test = test;
            Freq = freq;
        }
        public TRTestParameter(ParaTest test)
        {
            Test = test;
        }
    }

    public class TRUearthOffset : mATOSCommand
    {

        public TRUearthOffset(string Caption, double Ue_ofs) : base(Caption)
        {
            // The offset is sent with two decimals, formatted in the invariant culture.
            Set(Caption, FormattableString.Invariant($"tUEC {Ue_ofs:F2}"));
        }
    }
}
