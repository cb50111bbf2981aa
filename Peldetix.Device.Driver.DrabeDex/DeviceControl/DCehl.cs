/*
 * Helper types for the device controller. Static test-object helpers derive a voltage limit and
 * demag values from the shared DUT and Option state. TRAvgData keeps three moving averages and
 * writes the averaged values back into a TR result passed by ref; TRAvgDataGrp exposes it through
 * IAvgDataGrp. WRAvgDataGrp keeps WR results newest first and trims the oldest before each insert.
 * MATOSCommands is a FIFO: NewCmd adds a command, Peek and PeekPara read the head, and Next
 * removes it. Exception types can carry an optional device message.
 */
namespace Peldetix.Device.Driver.DrabeDex.DeviceControl {
    using Peldetix.Device.Driver.Lib.DeviceControl;
    using Peldetix.Device.Driver.DrabeDex.Devices;
    using System;
    using System.Collections.Generic;
    using System.Numerics;

    public partial class DeviceControlDev : IDisposable, IDeviceControl {
        public partial class TestObject {
            /// <summary>
            /// Returns 48 for ps 'H' and 12 otherwise when there is no DUT or its ratio is NaN.
            /// Otherwise the Option limit for hx is divided by the absolute effective ratio, raised
            /// to at least Option.Uxmin_hx and capped at that default. Example: ps 'X', hx Trafo_X,
            /// Uhmax_x 100, TR 10, TRSiFactor 1 gives 100 / 10 = 10, then Max(10, 0) = 10 and
            /// Min(12, 10) = 10. If Uxmin_hx exceeds the default, the cap wins because Min is
            /// applied last.
            /// </summary>
            public static double WR_GetUset_Max(char ps, mAtosMeasMode.eTrafoMag hx) {
                double maxdef = ps == 'H' ? 48.0 : 12.0;
                if(DUT == null)
                    return maxdef;
				if(double.IsNaN(DUT.TR))
					return maxdef;
				// A null Option limit counts as 0. An hx that is neither Trafo_X nor Trafo_HX uses
				// a fixed 48.
				double tmpMax = (hx == mAtosMeasMode.eTrafoMag.Trafo_X) ? Option.Uhmax_x ?? 0.0 : (hx == mAtosMeasMode.eTrafoMag.Trafo_HX) ? Option.Uhmax_hx ?? 0.0 : 48.0;
				double Vmax = tmpMax / Math.Abs(DUT.TR * DUT.TRSiFactor);
                return Math.Min(maxdef, Math.Max(Vmax, Option.Uxmin_hx ?? 0.0));
            }


            /// <summary>
            /// The getter returns 0 unless Option.DemagUsePreviousRH is true, and a null option
            /// counts as false. The setter always stores into DUT.Demag.LastRh, whatever the
            /// option. A stored value is therefore kept even while reads report 0.
            /// </summary>
            public static double Demag_Last_Rdc_B0 {
                get {
                    if(!(Option.DemagUsePreviousRH ?? false))
                        return 0;
                    return DUT.Demag.LastRh;
                }
                set {
                    DUT.Demag.LastRh = value;
                }
            }

            /// <summary>
            /// The same DemagUsePreviousRH option gates this value as well. The getter returns 0
            /// when the option is off, and the setter stores into DUT.Demag.LastMaxFlux without
            /// checking it.
            /// </summary>
            public static double Demag_Last_MaxFlux {
                get {
                    if(!(Option.DemagUsePreviousRH ?? false))
                        return 0;
                    return DUT.Demag.LastMaxFlux;
                }
                set {
                    DUT.Demag.LastMaxFlux = value;
                }
            }
        }

        /// <summary>
        /// Holds three moving averages, created with size 32, for the real part, the imaginary part
        /// and the test current. AvgAll groups them so that Clear, AverageSize and AverageIsFull
        /// act on all three together.
        /// </summary>
        public class TRAvgData {
            /// <summary>
            /// Field initializers run before this body, so the array refers to the same three
            /// instances that Average feeds.
            /// </summary>
            public TRAvgData() {
                AvgAll = new[] { avgRatioRe, avgRatioIm, avgItMag };
            }

            public DC_MovAvg_dbl[] AvgAll;
            public DC_MovAvg_dbl avgRatioRe = new(32);
            public DC_MovAvg_dbl avgRatioIm = new(32);
            public DC_MovAvg_dbl avgItMag = new(32);
            /// <summary>
            /// Starts at -1, so the first AverageSize call with any other size is pushed to all
            /// three averages.
            /// </summary>
            private int AvgSize = -1;

            public void Average(ref GotResultTR results) {
                // Any exception from the averages is swallowed. The result then keeps whatever had
                // been written back before the throw.
                try {
                    switch(results.ACMode) {
                        // In Imp mode, Z1 is replaced by its averaged parts. The current is still
                        // fed into its average, but results.Itavg keeps the raw value.
                        case GotResultTR.eACMode.Imp:
                        avgRatioRe.NewValue(results.Z1.Real);
                        avgRatioIm.NewValue(results.Z1.Imaginary);
                        avgItMag.NewValue(results.Itavg);
                        results.Z1 = new Complex(avgRatioRe.Average, avgRatioIm.Average);
                        break;

                        // Ratio and RatioMagBal handle the result in the same way. They average
                        // U2_U1 and also write back the averaged current. Any other ACMode leaves
                        // the result untouched.
                        case GotResultTR.eACMode.Ratio:
                        avgRatioRe.NewValue(results.U2_U1.Real);
                        avgRatioIm.NewValue(results.U2_U1.Imaginary);
                        avgItMag.NewValue(results.Itavg);
                        results.U2_U1 = new Complex(avgRatioRe.Average, avgRatioIm.Average);
                        results.Itavg = avgItMag.Average;
                        break;

                        case GotResultTR.eACMode.RatioMagBal:
                        avgRatioRe.NewValue(results.U2_U1.Real);
                        avgRatioIm.NewValue(results.U2_U1.Imaginary);
                        avgItMag.NewValue(results.Itavg);
                        results.U2_U1 = new Complex(avgRatioRe.Average, avgRatioIm.Average);
                        results.Itavg = avgItMag.Average;
                        break;
                    }
                }
                catch {
                }
            }

            public void Clear() {
                foreach(var a in AvgAll)
                    a.Clear();
            }

            /// <summary>
            /// Resizes only when n differs from the last size applied, so repeated calls with the
            /// same n do not touch the averages.
            /// </summary>
            public void AverageSize(int n) {
                if(n != AvgSize) {
                    AvgSize = n;
                    foreach(var a in AvgAll)
                        a.AvgDataSize = n;
                }
            }

            /// <summary>
            /// ANDs IsFull(Add) across all three averages, so it is true only when each one reports
            /// full. Because Average feeds all three in step, they normally agree.
            /// </summary>
            public bool AverageIsFull(int Add) {
                bool ret = true;
                foreach(var a in AvgAll) {
                    ret &= a.IsFull(Add);
                }
                return ret;
            }
        }

        /// <summary>
        /// Adapts TRAvgData to IAvgDataGrp, so callers can use TR and WR averaging in the same way.
        /// </summary>
        public class TRAvgDataGrp : IAvgDataGrp {
            public DeviceControlDev.TRAvgData Avg = new TRAvgData();

            public void Clear() {
                Avg.Clear();
            }

            /// <summary>
            /// The getter reads only the first average, avgRatioRe, as representative. The setter
            /// goes through AverageSize, so an unchanged size is not reapplied.
            /// </summary>
            public int AvgSize { get => Avg.AvgAll[0].AvgDataSize; set { Avg.AverageSize(value); } }

            public void AverageSize(int size) {
                Avg.AverageSize(size);
            }

            /// <summary>
            /// Both counts come from avgRatioRe alone; the other two averages are fed in step with
            /// it.
            /// </summary>
            public int NumOfValuesInAvgBuffer { get => Avg.avgRatioRe.NumOfValsInAvgBuffer; }
            public int NumOfValuesInDataBuffer { get => Avg.avgRatioRe.NumOfValsInDataBuffer; }

            /// <summary>
            /// Passes 0 as the extra count to TRAvgData.AverageIsFull.
            /// </summary>
            public bool AverageIsFull() {
                return Avg.AverageIsFull(0);
            }
        }
        /// <summary>
        /// Records which terminals are connected. Each pair property is true only when both of its
        /// terminals are set. Earth is not included in any of the string methods.
        /// </summary>
        public class TerminalState {
            #region Properties

            public bool T1, T2, T3, T0, Earth;

            public bool T12 => T1 & T2;
            public bool T13 => T1 & T3;
            public bool T23 => T2 & T3;
            public bool T10 => T1 & T0;

            #endregion Properties

            #region Methods

            /// <summary>
            /// Joins the digits of the set terminals in the order 1, 2, 3, 0. Example: T1 and T0
            /// set gives "10".
            /// </summary>
            public override string ToString() {
                return $"{(T1 ? "1" : "")}{(T2 ? "2" : "")}{(T3 ? "3" : "")}{(T0 ? "0" : "")}";
            }

            /// <summary>
            /// Lists each set terminal with the HX prefix and separates them with ';'; the trailing
            /// separator is trimmed. Example: 'H' with T1 and T3 set builds "H1;H3;" and returns
            /// "H1;H3".
            /// </summary>
            public string Connected(char HX) {
                var sb = new System.Text.StringBuilder();
                if(T1) sb.Append($"{HX}1;");
                if(T2) sb.Append($"{HX}2;");
                if(T3) sb.Append($"{HX}3;");
                if(T0) sb.Append($"{HX}0;");
                return sb.ToString().TrimEnd(';');
            }

            /// <summary>
            /// Builds the complement of Connected from the same order and prefix. With all four
            /// terminals set, it returns an empty string.
            /// </summary>
            public string NotConnected(char HX) {
                var sb = new System.Text.StringBuilder();
                if(!T1) sb.Append($"{HX}1;");
                if(!T2) sb.Append($"{HX}2;");
                if(!T3) sb.Append($"{HX}3;");
                if(!T0) sb.Append($"{HX}0;");
                return sb.ToString().TrimEnd(';');
            }

            #endregion Methods
        }

        /// <summary>
        /// TRCalVec stays Complex.Zero until a calibration vector is stored, so zero means that no
        /// correction is applied.
        /// </summary>
        public class HiZCalib {
            public double U_at_cal;
            public int f_at_cal;
            public Complex TRCalVec = Complex.Zero;

            /// <summary>
            /// Divides the measured ratio by the calibration vector. The zero check avoids a
            /// complex division by zero. Example: ratio 2.02 with vector 1.01 becomes 2.0.
            /// </summary>
            public void CorrectValue(GotResultTR res) {
                if(TRCalVec != Complex.Zero) {
                    res.U2_U1 = res.U2_U1 / TRCalVec;
                }
            }
        }

        /// <summary>
        /// Keeps WR results newest first at index 0 and bounds the list by AvgSize. Both buffer
        /// counts are the list length.
        /// </summary>
        public class WRAvgDataGrp : IAvgDataGrp {
            private readonly List<GotResultWR> Data = new List<GotResultWR>();

            public int AvgSize { get; set; }

            public void Clear() => Data.Clear();

            public void AverageSize(int size) => AvgSize = size;

            public int NumOfValuesInAvgBuffer => Data.Count;
            public int NumOfValuesInDataBuffer => Data.Count;

            [System.Diagnostics.DebuggerStepThrough]
            public bool AverageIsFull() => Data.Count >= AvgSize;

            /// <summary>
            /// Compares against the smaller of n and AvgSize. Example: AvgSize 8 and n 3 report
            /// full from 3 entries.
            /// </summary>
            public bool AverageIsFull(int n) => Data.Count >= Math.Min(n, AvgSize);

            [System.Diagnostics.DebuggerStepThrough]
            public void Trim() {
                while(AverageIsFull())
                    Data.RemoveAt(Data.Count - 1);
            }

            [System.Diagnostics.DebuggerStepThrough]
            public void Add(GotResultWR newVal) {
                // Trimming first keeps the list at most AvgSize long after the insert.
                Trim();
                Data.Insert(0, newVal);
            }

            /// <summary>
            /// Adds the new result, then averages every stored result.
            /// </summary>
            public GotResultWR CalcAvg(GotResultWR res) {
                Add(res);
                return GotResultWR.Average(Data);
            }

            /// <summary>
            /// Zero or a negative count averages the whole list. A positive count takes the newest
            /// entries, capped at the list length. Example: 3 stored and NumOfAvg 5 gives
            /// GetRange(0, 3).
            /// </summary>
            public GotResultWR CalcAvg(int NumOfAvg = 0) {
                if(NumOfAvg <= 0) {
                    return GotResultWR.Average(Data);
                }
                return GotResultWR.Average(Data.GetRange(0, Math.Min(Data.Count, NumOfAvg)));
            }
        }

        /// <summary>
        /// Holds the state of one demag run: its header, the cycle index, the current and previous
        /// cycle results, the step, the counters and the settings.
        /// </summary>
        private struct DemagData {
            public struct sSettings {
                public double DischargeDUVolt;
                public double ChargeDUVolt;
                public double ChargePSVolt;
                public double Isoll;
                public int ChargingCyclesMax_100ms;
                public bool ChargeUseBooster;
                public bool UsePSL;
                public bool UseDUZero;
                public bool UseDiodeBypass;
            };

            public GotResultWRDemagHeader Header;
            public DemagSide DemagSide;
            public int Cycle;
            public GotResultWRDemagCycleResults DemagCycle_act;
            public GotResultWRDemagCycleResults DemagCycle_last;
            private WRDemagSteps.Step actualStep;
            public WRDemagSteps.Step ActualStep {
                // The readonly getter lets the step be read on a readonly instance without the
                // compiler making a defensive copy of the struct.
                readonly get => actualStep;
                set => actualStep = value;
            }

            public int ChargingCyclesCounter_100ms;
            public double IntUdt_0Bmax, IntUdt_start;
            public double Umax, I_Bc;
            public int ResultCounter;
            public sSettings Settings;
            public DemagStage DemagStage;

            /// <summary>
            /// The phase comes from the header mode for the current cycle index, so it changes as
            /// Cycle advances.
            /// </summary>
            public char Phase => Header.Mode.GetPhase(Cycle);
        }

        public class RelaisSetting {
            public Peldetix.Device.TransformerTable.Transformer.RelaisCodeCombi Combi;
            public string RelConfigH;
            public string RelConfigX;
            /// <summary>
            /// Writes the H configuration and the primary code to channel 1, and the X
            /// configuration and the secondary code to channel 2. A null result is ignored.
            /// </summary>
            public void applySettings(GotResultWR res) {
                if(res == null)
                    return;
                res.CHR_1.Relais = this.RelConfigH;
                res.CHR_1.RelCode = this.Combi.Prim;
                res.CHR_2.Relais = this.RelConfigX;
                res.CHR_2.RelCode = this.Combi.Sec;
            }
        }

        private enum CheckConnectionTypeTR {
            Reset, CheckHX, TrMeasure
        }

        private enum CheckConnectionTypeWR {
            Reset, CheckHX
        }

        public enum CurrentPattern {
            HLH, LHL
        }

        public enum MeasureType {
            WR, DRM
        }

        public enum TRPowerStates {
            Standby, Off, Offdelayed, Suspend
        }

        public enum TapChangerType {
            DeTC, OLTC
        }

        public enum TapControllerDir {
            Up, Dn
        }

        public enum TapControllerType {
            GUI, RelTap
        }

        private enum WRMeas {
            WR, Demag
        }

        public enum WRPowerStates {
            Standby, Off
        }

        private enum WrMeasState {
            Off,
            Wait_PS1_stable,
            Wait_PS1_retry,
            Wait_PS2_stable,
            Switch2Umode1,
            measure,
            DischargePS2,
            DischargePS2_1,
            DischargePS1,
            DischargePS1_DemagRampDown,
            DischargePS1_DemagWaitSafe1a,
            DischargePS1_DemagWaitSafe1b,
            DischargePS1_DemagPostDelay,
        }

        public enum XXeTrafoStates {
            Off,
            Charging,
            Stable,
            Discharge,
        }

        private enum eDiscontinuity {
            Prepare, StartI1, StartI2, Stop
        }

        private enum eSafetyStates {
            Safe, Unsafe
        }

        public enum eTRMeasureMode {
            Detect_Kennzahl,
            Detect_Transformer,
            Detect_OptimalVoltage,
            Detect_SCIOptimalVoltage,
            MeasureRatio,
            MeasureLL,
            MeasureImpH,
            MeasureImpHSweep,
            Measure_MagBalance,
            CalibForced,
        }

        public enum eWRMeasureMode {
            RelH_RelX,
            Trafo_VG,
            Demag_TrafoVG,
            SyncOnly,
        }

        private enum src {
            unkn, host, usb
        }

        /// <summary>
        /// Static and therefore shared by all callers.
        /// </summary>
        public static class XXTrafoState {
            public static XXeTrafoStates TState;
            public static bool Ramp { get; set; } = false;
            /// <summary>
            /// Sets TState to Charging only when Ramp is true; otherwise TState is left unchanged.
            /// </summary>
            public static void NewWRResult(GotResultWR wrres) {
                if(Ramp) {
                    TState = XXeTrafoStates.Charging;
                }
                _ = wrres.MeasParameter.MeasMode.WR_R1valid;
            }
        }

        public delegate void delSendInfo(
            Peldetix.Device.Driver.Lib.DeviceControl.DCMessage.DeviceMessage err,
            params object[] p);
    }

    /// <summary>
    /// Holds CmdPara entries, boxed in a non-generic Queue that starts with a capacity of 16 and
    /// grows as needed.
    /// </summary>
    public class MATOSCommands {
        #region Fields

        public System.Collections.Queue queCmds = new(16);

        #endregion Fields

        #region Methods

        /// <summary>
        /// Returns Nothing for an empty queue or a null head. Otherwise it unboxes the head and
        /// returns its command.
        /// </summary>
        public eCommands Peek() {
            if(queCmds.Count > 0 && (queCmds.Peek() != null))
                return ((CmdPara)queCmds.Peek()).Cmd;
            else
                return eCommands.Nothing;
        }

        /// <summary>
        /// Returns null for an empty queue, and also for a command enqueued through the
        /// one-argument NewCmd.
        /// </summary>
        public object PeekPara() {
            if(queCmds.Count > 0)
                return ((CmdPara)queCmds.Peek()).Parameter;
            else
                return null;
        }

        public void NewCmd(eCommands cmd, object Parameter) {
            queCmds.Enqueue(new CmdPara(cmd, Parameter));
        }

        /// <summary>
        /// Enqueues the command with a null parameter.
        /// </summary>
        public void NewCmd(eCommands cmd) {
            NewCmd(cmd, null);
        }

        /// <summary>
        /// Will not dequeue a Finish head. After a Finish reaches the front, Peek keeps returning
        /// Finish until Clear is called.
        /// </summary>
        public void Next() {
            if(queCmds.Count > 0 && Peek() != eCommands.Finish)
                queCmds.Dequeue();
        }

        public void Clear() {
            queCmds.Clear();
        }

        /// <summary>
        /// Shows only the head command, or Nothing when the queue is empty.
        /// </summary>
        public override string ToString() {
            return $"{Peek()}";
        }

        #endregion Methods

        #region Structs

        /// <summary>
        /// Boxed when enqueued, so each Peek works on an unboxed copy rather than on the stored
        /// entry.
        /// </summary>
        public struct CmdPara {
            #region Constructors

            public CmdPara(eCommands cmd, object parameter) {
                Cmd = cmd;
                Parameter = parameter;
            }

            #endregion Constructors

            #region Fields

            public eCommands Cmd;
            public object Parameter;

            #endregion Fields

            #region Methods

            public override string ToString() {
                return $"{Cmd},{Parameter}";
            }

            #endregion Methods
        }

        #endregion Structs

        #region Enums

        /// <summary>
        /// Nothing is the default value and is also what Peek reports for an empty queue.
        /// </summary>
        public enum eCommands {
            Nothing,
            MasterModeWR,
            MasterModeTR,
            Start,
            Finish,
            Inactive,
            Wait100ms,
            Wait200ms,
            Error,
            WR_HWReset,
            TR_HWReset,
            WR_MakeCalib,
            WR_Messe,
            WR_ClearResult,
            WR_SendHeaderData,
            WR_SyncTime,
            WR_TestRelais,
            TR_DetectTrafo,
            TR_DetectKZ,
            TR_DetectOptimalVoltage,
            TR_ChkHX,
            TR_ClearResult,
            TR_ClearResult_Para,
            MB_ClearResult_Para,
            TR_SendHeaderData,
            SCI_DetectOptimalVoltage,
            TR_MesseABC,
            TR_MeasureImpHFreqSweep,
            TR_MesseLL,
            TR_MakeCalib,
            TR_CheckCalibrationValid,
            TR_MesseMagBalance,
            TR_TestRelais,
            TR_TapWait,
            WR_TapWait,
            TR_NorInv_Auto,
            TR_TestParameter,
            NewMessageSet,
            NewMessageLast,
            BypassComHost
        }

        #endregion Enums
    }


#pragma warning disable S2979 // "Type.FullName" should not be used

    /// <summary>
    /// Base for instrument faults. It optionally carries a device message that is shown to the
    /// user. Without one, drabeDexMessage is null and send receives null.
    /// </summary>
    public class ExCept : Exception {
        #region Properties

        public bool MessageSent { get; set; } = false;
        public DCMessage.DeviceMessage drabeDexMessage { get; set; } = null;

        #endregion Properties

        #region Constructors

        public ExCept() : base() {
        }

        public ExCept(string Bez, DCMessage.DeviceMessage message = null) : base(Bez) {
            drabeDexMessage = message;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Invokes send with the stored message, which may be null, and an empty argument array.
        /// MessageSent becomes true once a non-null send is given and stays true afterwards because
        /// of the OR-assignment.
        /// </summary>
        public void SendDrabeDexMessage(Action<DCMessage.DeviceMessage, object[]> send) {
            send?.Invoke(drabeDexMessage, Array.Empty<object>());
            MessageSent |= send != null;
        }

        #endregion Methods

        #region Classes

        /// <summary>
        /// Subtypes built only from a text carry no device message; subtypes that pass one, such as
        /// the power and test-setup faults, deliver it through SendDrabeDexMessage.
        /// </summary>
        public class ExcCalibAbort : ExCept {
            public ExcCalibAbort() : base("Calib Abort") { }
        }

        /// <summary>
        /// Carries MAtosMessage.ErrPSNotReady, so sending this fault reports the power supply as
        /// not ready.
        /// </summary>
        public class ExcPowerACLost : ExCept {
            public ExcPowerACLost() : base("AC Power Lost", MAtosMessage.ErrPSNotReady) { }
        }

        public class ExcCommLost : ExCept {
            public ExcCommLost() : base("Comm Lost") { }
        }

        public class ExcError : ExCept {
            public ExcError() : base("Error") { }
        }

        public class ExcResetMain : ExCept {
            public ExcResetMain() : base("Reset Main") { }
        }

        public class ExcResetTR : ExCept {
            public ExcResetTR() : base("Reset TR") { }
        }

        public class ExcOvercurrent : ExCept {
            public ExcOvercurrent() : base("Overcurrent") { }
        }

        public class ExcEmergenyPressed : ExCept {
            public ExcEmergenyPressed() : base("Emergency Pressed") { }
        }
        public class ExcWrongParameter : ExCept {
            public ExcWrongParameter() : base("Parameter Wrong") { }
        }

        public class ExcSafteySwitch : ExCept {
            public ExcSafteySwitch() : base("Safety Switch Open") { }
        }

        public class ExcPsocReboot : ExCept {
            public ExcPsocReboot() : base("PSOC Reboot") { }
        }

        public class ExcTestSetup : ExCept {
            public ExcTestSetup() : base("Check Test Setup", DCMessage.ExcCheckTrafoSetup) { }
        }

        /// <summary>
        /// The text and the message both point the user to secondary mode with primary charge.
        /// </summary>
        public class ExcTestSetup2PS : ExCept {
            [System.Diagnostics.DebuggerStepThrough]
            public ExcTestSetup2PS() : base("Check Test Setup, use Secondary mode with Primary Charge",
                DCMessage.ExcCheckTrafoSetup2PS) { }
        }

        public class ExcTestSetupHX : ExCept {
            [System.Diagnostics.DebuggerStepThrough]
            public ExcTestSetupHX() : base("Check Test Setup H<->X", DCMessage.ExcCheckTrafoSetupHX) { }
        }

        /// <summary>
        /// Carries DCMessage.InfoRestartMeasurement, so sending it shows the restart info message.
        /// </summary>
        public class ExcRestartMeasurement : ExCept {
            public ExcRestartMeasurement() : base("Restart Measurement", DCMessage.InfoRestartMeasurement) { }
        }

        public class ExcCurrentProbeMissing : ExCept {
            public ExcCurrentProbeMissing() : base("CurrentProbe Missing") { }
        }

        public class ExcFATAL:ExCept {
            public ExcFATAL():base("Fatal") { }
        }

        public class ExcProtect : ExCept {
            public ExcProtect() : base("Protect Circuit Activated"){ }
        }

        #endregion Classes
    }

#pragma warning restore S2979 // 'Type.FullName' should not be used
}
