/*
 * Collects the settings for one DRM recording run in a single mutable object: buffer lengths,
 * trigger choice and levels, log-file targets, FAB file loading and tap-changer transition state.
 * Callers either set the public fields directly or start from one of the static factory methods.
 * Each factory fixes the DRM_Mode and a trigger type, overrides a few related fields and leaves
 * the rest at their field defaults. xAdcFast_Config is a separate set of float-valued defaults
 * that does not touch DRM_Config.
 */
using System;
using System.IO;
using Peldetix.Device.Driver.DrabeDex.Devices;
using static Peldetix.Device.Driver.DrabeDex.Devices.WRDRM;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    /// <summary>
    /// Fields carry no validation. Only the factory methods clamp the I12 relative level into 0..1,
    /// so values assigned directly are used as given.
    /// </summary>
    public class DRM_Config
    {
        public DRM_ItRange.ProbeType Probe;
        public double Imotor_Range_A = 5;
        public DRM_MotorFrequency LineFrequencyMotor = new DRM_MotorFrequency(50);
        public DRM_Time SlowBufferRecordtime = new DRM_Time(30);  // up to 30s is possible.
        public DRM_Time FastBufferRecordtime = new DRM_Time(5);
        public DRM_Mode DRM_Mode;
        public bool AutoSelectGainU2;
        public double Rt_expected;
        /// <summary>
        /// Left null by the field initialisers and by every factory method.
        /// </summary>
        public Stream? LogFileStream_bin;
        public StreamWriter? LogFileSlowRawData_csv;
        public string? LogFileSlowDataRows;  // time separated rows of slow data during logfile recording.    
        /// <summary>
        /// Defaults to DRM_CSV.WriteBin. It can be replaced with any method that takes the bytes
        /// and the target stream.
        /// </summary>
        public Action<byte[], Stream> LogFileWriter = DRM_CSV.WriteBin;
        public DRM_Trigger TriggerType;
        public double Imotor_Triglevel_rel = 0.1;
        public double Imotor_Triglevel_A = 0.5;
        public double I12_Triglevel_rel = 0.8;
        public double I12_Triglevel_abs = 0;
        public double I12_TriglevelHist_fac = 0.25;
        public DRM_Time SlowBuf_PreTriggerTime = new DRM_Time(0.2);
        public DRM_Time SlowBuf_PostTriggerTime = new DRM_Time(0.2);
        public DRM_Time FastBuf_PreTriggerTime = new DRM_Time(0.05);
        public DRM_Time FastBuf_PostTriggerTime = new DRM_Time(0.2);
        public double DynFilterI12DataFactor = 1;
        public double DynFilterI12TrigFactor = 0.221199217;

        public int FAB_ProtcolVersion = 3;

        public DRM_TCTransition TapChangerTransition;
        public void NextTransistion()
        {
            this.TapChangerTransition.NextTap();
        }
        public mAtosNameplateDRM NameplateDRM;
        public int SecondaryTapIndex = 0; // -5 <min, +5 >max, 0 not defined
        public bool LoadFABFile = false;
        public bool DynamicShortCircuit;
        public int LoadFAB_Time4Block_ms;
        public Stream? FABFileStream;
        public string? FABFileName;
        /// <summary>
        /// Static, so one offset value is shared by all DRM_Config instances, including those
        /// created by the factories.
        /// </summary>
        public static double Imotor_offset_A; // compensate offset of hall sensor
        public bool AutoOffset = false;

        /// <summary>
        /// Trigger-less configuration with OneScan. Both buffer lengths come from the arguments, in
        /// seconds.
        /// </summary>
        public static DRM_Config DRMConfig_MeasureNoTrigger(DRM_Mode Mode, double fastBufferRecordtime, double slowBufferRecordtime)
        {
            return new DRM_Config()
            {
                DRM_Mode = Mode,
                TriggerType = DRM_Trigger.OneScan,
                FastBufferRecordtime = new DRM_Time(fastBufferRecordtime),
                SlowBufferRecordtime = new DRM_Time(slowBufferRecordtime)
            };
        }

        /// <summary>
        /// Clamps the requested I12 level into 0..1 before storing it: 1.3 becomes 1 and -0.2
        /// becomes 0. All buffer times keep their defaults.
        /// </summary>
        public static DRM_Config DRMConfig_Continuity(DRM_Mode Mode, double I12Triglevel)
        {
            return new DRM_Config
            {
                DRM_Mode = Mode,
                I12_Triglevel_rel = Math.Min(1, Math.Max(0, I12Triglevel)),
                TriggerType = DRM_Trigger.I12_discontinuity
            };
        }

        /// <summary>
        /// Imotor_Triglevel_rel is stored unclamped, unlike the I12 levels. I12_Triglevel_abs is 0
        /// here while the two I1U1 variants use 0.1. I12_Triglevel_rel and the fast-buffer times
        /// keep their defaults of 0.8, 0.05 s and 0.2 s.
        /// </summary>
        public static DRM_Config DRMConfig_Imotor(DRM_Mode mode, double ImotorRange_A, double Imotor_Triglevel_rel, double SlowBuf_PreTrigger_s, double SlowBuf_PostTrigger_s)
        {
            return new DRM_Config()
            {
                Imotor_Range_A = ImotorRange_A,
                DRM_Mode = mode,
                Imotor_Triglevel_rel = Imotor_Triglevel_rel,
                TriggerType = DRM_Trigger.Imot_Irms,
                SlowBuf_PreTriggerTime = new DRM_Time(SlowBuf_PreTrigger_s),
                SlowBuf_PostTriggerTime = new DRM_Time(SlowBuf_PostTrigger_s),
                I12_Triglevel_abs = 0
            };
        }

        /// <summary>
        /// Same motor-current trigger as DRMConfig_Imotor, but it also sets the clamped I12 level,
        /// the fast-buffer window and an absolute I12 level of 0.1.
        /// </summary>
        public static DRM_Config DRMConfig_ImotorI1U1(DRM_Mode Mode, double ImotorRange_A, double Imotor_Triglevel_rel, double SlowBuf_PreTrigger_s, double SlowBuf_PostTrigger_s, double I12TrigLevel, double FastBuf_PreTrigger_s,
            double FastBuf_PostTrigger_s)
        {
            return new DRM_Config()
            {
                DRM_Mode = Mode,
                TriggerType = DRM_Trigger.Imot_Irms,
                Imotor_Range_A = ImotorRange_A,
                Imotor_Triglevel_rel = Imotor_Triglevel_rel,
                SlowBuf_PreTriggerTime = new DRM_Time(SlowBuf_PreTrigger_s),
                SlowBuf_PostTriggerTime = new DRM_Time(SlowBuf_PostTrigger_s),
                I12_Triglevel_rel = Math.Min(1, Math.Max(0, I12TrigLevel)),
                FastBuf_PreTriggerTime = new DRM_Time(FastBuf_PreTrigger_s),
                FastBuf_PostTriggerTime = new DRM_Time(FastBuf_PostTrigger_s),
                I12_Triglevel_abs = 0.1
            };
        }

        /// <summary>
        /// Triggers on I12_falling rather than the motor current, so Imotor_Range_A and
        /// Imotor_Triglevel_rel stay at their defaults of 5 and 0.1.
        /// </summary>
        public static DRM_Config DRMConfig_I1U1(DRM_Mode Mode, double SlowBuf_PreTrigger_s, double SlowBuf_PostTrigger_s, double I12TrigLevel, double FastBuf_PreTrigger_s,
            double FastBuf_PostTrigger_s)
        {
            return new DRM_Config()
            {
                DRM_Mode = Mode,
                TriggerType = DRM_Trigger.I12_falling,
                SlowBuf_PreTriggerTime = new DRM_Time(SlowBuf_PreTrigger_s),
                SlowBuf_PostTriggerTime = new DRM_Time(SlowBuf_PostTrigger_s),
                I12_Triglevel_rel = Math.Min(1, Math.Max(0, I12TrigLevel)),
                FastBuf_PreTriggerTime = new DRM_Time(FastBuf_PreTrigger_s),
                FastBuf_PostTriggerTime = new DRM_Time(FastBuf_PostTrigger_s),
                I12_Triglevel_abs = 0.1
            };
        }
    }
    /// <summary>
    /// Its I12 relative level defaults to 0.8 like I12_Triglevel_rel above, but it is a float and
    /// nothing clamps it.
    /// </summary>
    public class xAdcFast_Config
    {
        public float Iac_TrigLevelHist_A;
        public double Imot_Range_A = 5;
        public bool CalcI12 = true;
        public float I12_TrigLevel_rel = 0.8f;
        public float I12_Trig_Lockouttime_s = 0.2f;
        public bool I12_Trig_CorrectStartTime = true;
        public float I12_TraceArray_PreTrigTime_s = 0.02f;
        public float I12_TraceArray_LengthTime_s = 0.2f;
        public float I12_TraceSlow_PrePostTime_s = 10f;
        public bool CalcIac = true;
        public float Iac_TrigLevel_A = 1f;
        public float Iac_Lockouttime_s = 0.1f;
        public float Iac_MinLength_s = 2f;
        public float Iac_PreTrigTime_s = 0.5f;
    }
}
