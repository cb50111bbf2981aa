/*
 * Declares the device's status flags as static BoolFlag fields. Each flag is placed by three
 * integers: a first of 0, 1 or 2, a second index and a third from 0 to 5. It also carries a label,
 * an error class and up to two optional messages. C# runs these field initializers in text order
 * before the static constructor, so every flag already exists when the constructor scans
 * MAtosFlgs. The constructor builds one BoolFlagGroup from the flags with first integer 0 and one
 * from those with 1, handing each the ResetFail callback. It then clears TRM_pos and TRM_neg on
 * the two ProcResult flags.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Peldetix.Device.Driver.Lib.DeviceControl;


namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        public static partial class MAtosFlgs
        {
            /// <summary>
            /// The third integer counts down from 5 to 0 within each second index, so each (first,
            /// second) pair holds at most six flags. Every block in this table stays within that
            /// range.
            /// </summary>
            public static BoolFlag WR_IIC_Fail = new(0, 0, 5, "MAIN IIC Fail", BoolFlag.ErrorClass.Error1, DCMessage.Error ) ;
            public static BoolFlag WR_E2PROM_Fail = new(0, 0, 4, "MAIN EEPROM Fail", BoolFlag.ErrorClass.Error1, DCMessage.Error);
            public static BoolFlag WR_MUX_E2PROM_Fail = new(0, 0, 3, "MUX EEPROM Fail", BoolFlag.ErrorClass.Error1, DCMessage.Error);
            public static BoolFlag WR_Fatal = new(0, 0, 2, "MAIN FATAL", BoolFlag.ErrorClass.Error1, DCMessage.ExcFATAL);
            /// <summary>
            /// No message arguments are passed here, unlike the other flags of this block; only the
            /// label and error class are given.
            /// </summary>
            public static BoolFlag WR_POR = new(0, 0, 1, "MAIN HWReset", BoolFlag.ErrorClass.Error1);
            public static BoolFlag WR_WatchdogMain = new(0, 0, 0, "MAIN Watchdog", BoolFlag.ErrorClass.Error1, DCMessage.Error);

            public static BoolFlag WR_RD_Chain = new(0, 1, 5, "WR RD Chain Failed", BoolFlag.ErrorClass.Error1, DCMessage.Error);
            public static BoolFlag WR_ProcResult = new(0, 1, 4, "ProcResult", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_ProtSenseH = new(0, 1, 3, "Prot Sense H", BoolFlag.ErrorClass.Error1, DCMessage.Info);
            public static BoolFlag WR_ProtSenseX = new(0, 1, 2, "Prot Sense X", BoolFlag.ErrorClass.Error1, DCMessage.Info);
            public static BoolFlag WR_ProcRunning = new(0, 1, 1, "Proc Running", BoolFlag.ErrorClass.Info);
            public static BoolFlag WR_EndOfProc = new(0, 1, 0, "End of Proc", BoolFlag.ErrorClass.Info);


            public static BoolFlag WR_FanError = new(0, 2, 5, "Fan Error", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_BoosterEn = new(0, 2, 4, "Booster", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_TC_K1 = new(0, 2, 3, "TC K1", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_TC_K2 = new(0, 2, 2, "TC K2", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_FanNotConnected = new(0, 2, 1, "Fan not found", BoolFlag.ErrorClass.Info);
            /// <summary>
            /// Passes a second message and replaces both display texts through the object
            /// initializer, so this flag has custom wording for each state.
            /// </summary>
            public static BoolFlag WR_CurrentProbeAvailable = new(0, 2, 0, "CurrentProbe", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info) { sTextPos = "Close", sTextNeg = "Open" };


            public static BoolFlag WR_Unsafe = new(0, 3, 5, "Unsafe", BoolFlag.ErrorClass.Error2, DCMessage.Info, DCMessage.Info);
            /// <summary>
            /// Sits among the index-3 flags in the source but is placed at (0, 6, 1), filling the
            /// gap between WR_WarnLamp (0, 6, 2) and WR_OverTemp (0, 6, 0). Its place in the text
            /// has no effect on its position.
            /// </summary>
            public static BoolFlag WR_UnsafeIntern = new(0, 6, 1, "UnsafeI", BoolFlag.ErrorClass.Error2);
            public static BoolFlag WR_ModeTest = new(0, 3, 4, "Testmode", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_ModeCalib = new(0, 3, 3, "Calibrating", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_Emergency = new(0, 3, 2, "Emergency", BoolFlag.ErrorClass.Error1, DCMessage.ExcEmergencyPressed) { sTextPos = "", sTextNeg = "" };
            /// <summary>
            /// Both messages come from MAtosMessage rather than DCMessage, one for each state of
            /// the flag.
            /// </summary>
            public static BoolFlag WR_Uncalib = new(0, 3, 1, "Main not calibrated", BoolFlag.ErrorClass.Error2, MAtosMessage.ErrMainNotCalibrated, MAtosMessage.InfoMainCalibrated);
            public static BoolFlag WR_TRACPwr = new(0, 3, 0, "WR TRAC Pwr", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info);

            public static BoolFlag WR_RampH = new(0, 4, 5, "Ramp H", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info);
            public static BoolFlag WR_RampL = new(0, 4, 4, "Ramp L", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info);
            public static BoolFlag WR_ShBypH = new(0, 4, 3, "ShByp H", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info);
            public static BoolFlag WR_ShBypL = new(0, 4, 2, "ShByp L", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info);
            public static BoolFlag WR_DiodeH = new(0, 4, 1, "Diode H", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info);
            public static BoolFlag WR_DiodeL = new(0, 4, 0, "Diode L", BoolFlag.ErrorClass.Info, DCMessage.Info, DCMessage.Info);

            public static BoolFlag WR_PS_ACOk = new(0, 5, 5, "WR AC OK", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_PS_Ready = new(0, 5, 4, "WR PS Rdy", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag WR_PS_D = new(0, 5, 3, "WR PS D", BoolFlag.ErrorClass.Info);
            public static BoolFlag WR_PS_C = new(0, 5, 2, "WR PS C", BoolFlag.ErrorClass.Info);
            public static BoolFlag WR_PS_B = new(0, 5, 1, "WR PS B", BoolFlag.ErrorClass.Info);
            public static BoolFlag WR_PS_A = new(0, 5, 0, "WR PS A", BoolFlag.ErrorClass.Info);

            public static BoolFlag WR_ProtRel_H = new(0, 6, 5, "WR ProtRel H", BoolFlag.ErrorClass.Info, DCMessage.Warning);
            public static BoolFlag WR_ProtRel_X = new(0, 6, 4, "WR ProtRel X", BoolFlag.ErrorClass.Info, DCMessage.Warning);
            /// <summary>
            /// The sixth argument is null and only the seventh message is supplied. Only sTextNeg
            /// is overridden, leaving the positive text at whatever the constructor sets.
            /// </summary>
            public static BoolFlag WR_LineVolt = new(0, 6, 3, "WR LineVolt", BoolFlag.ErrorClass.Info, null, DCMessage.Info) { sTextNeg = "low" };
            public static BoolFlag WR_WarnLamp = new(0, 6, 2, "WR WarnLamp", BoolFlag.ErrorClass.Info);
            public static BoolFlag WR_OverTemp = new(0, 6, 0, "WR OverTemp", BoolFlag.ErrorClass.Info);

            /// <summary>
            /// Second index 7 is the highest used under first integer 0, and only third value 5 is
            /// taken there.
            /// </summary>
            public static BoolFlag WR_UUOffsetX = new(0, 7, 5, "UU Offset X=", BoolFlag.ErrorClass.Info);


            /// <summary>
            /// First integer 1 begins here; its second indices run 0 to 5, with index 4 holding no
            /// flags.
            /// </summary>
            public static BoolFlag TR_IIC_fail = new(1, 0, 5, "TR IIC Fail", BoolFlag.ErrorClass.Info, DCMessage.Error);
            public static BoolFlag TR_E2PROM_Fail = new(1, 0, 4, "TR EEPROM Fail", BoolFlag.ErrorClass.Error1, DCMessage.Error);
            public static BoolFlag TR_RD_Chain = new(1, 0, 3, "TR RD Chain Failed", BoolFlag.ErrorClass.Error1, DCMessage.Error);
            public static BoolFlag TR_Fatal = new(1, 0, 2, "TR FATAL", BoolFlag.ErrorClass.Error1, DCMessage.ExcFATAL);
            public static BoolFlag TR_POR = new(1, 0, 1, "TR POR", BoolFlag.ErrorClass.Error1);
            public static BoolFlag TR_Watchdog = new(1, 0, 0, "TR Watchdog", BoolFlag.ErrorClass.Error1, DCMessage.Error);

            public static BoolFlag TR_EndOfProc = new(1, 1, 5, "TR EndOfProc", BoolFlag.ErrorClass.Error1);
            public static BoolFlag TR_ProcRunning = new(1, 1, 4, "TR ProcRunning", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_ProcResult = new(1, 1, 3, "TR ProcNewResult", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag TR_OverloadN = new(1, 1, 2, "TR OvldN", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_OverloadX = new(1, 1, 1, "TR OvldX", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_SyncExt = new(1, 1, 0, "TR Sync Ext", BoolFlag.ErrorClass.Info);

            public static BoolFlag TR_ACSigOn = new(1, 2, 5, "TR Sig On", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_ACSigRamp = new(1, 2, 4, "TR Sig Ramp", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_ACSigStby = new(1, 2, 3, "TR ACSig Standby", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_ACClipping = new(1, 2, 2, "TR ACSig Clipping", BoolFlag.ErrorClass.Error1);
            public static BoolFlag TR_SettingsChanged = new(1, 2, 1, "TR Settings Changed", BoolFlag.ErrorClass.Error1);
            public static BoolFlag TR_NewResult1s = new(1, 2, 0, "TR NewResul", BoolFlag.ErrorClass.Error1);

            public static BoolFlag TR_Uncalib = new(1, 3, 5, "TR Uncalib", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag TR_Test = new(1, 3, 4, "TR Testmode", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag TR_Calibrating = new(1, 3, 3, "TR Calibrating", BoolFlag.ErrorClass.Info, DCMessage.Info);
            public static BoolFlag TR_Emergency_pressed = new(1, 3, 2, "TR Emergency", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_Prt_XOff = new(1, 3, 1, "Prt XOff", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_NorInvAuto = new(1, 3, 0, "NorInvAuto", BoolFlag.ErrorClass.Info);

            /// <summary>
            /// Third value 3 is unused at (1, 5), so a new flag can go there without colliding with
            /// an existing position.
            /// </summary>
            public static BoolFlag TR_RelCalib = new(1, 5, 5, "TR Rel Calib", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_RelInvHX = new(1, 5, 4, "TR Rel InvHX", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_RelGainH = new(1, 5, 2, "TR Rel GainH", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_RelGainX = new(1, 5, 1, "TR Rel GainX", BoolFlag.ErrorClass.Info);
            public static BoolFlag TR_AdcFraming = new(1, 5, 0, "TR Adc Framing", BoolFlag.ErrorClass.Error1, DCMessage.Error) { sTextPos = "ADC Framing" };

            /// <summary>
            /// This is the only flag with first integer 2, and the static constructor builds no
            /// BoolFlagGroup for it.
            /// </summary>
            public static BoolFlag BB_TempProbeMissing = new(2, 0, 0, "Temp Probe missing", BoolFlag.ErrorClass.Error1, MAtosMessage.ErrTempProbeMissing);

            /// <summary>
            /// Assigned only in the static constructor below, so it is set before any code outside
            /// the class can read it.
            /// </summary>
            public static BoolFlagGroup AllWRFlag;
            public static BoolFlagGroup AllTRFlag;

            static MAtosFlgs()
            {
                // This runs after all field initializers above, so the list is taken from fully
                // constructed flags. A flag added anywhere in the field list is picked up without
                // changing this line.
                List<BoolFlag> allFlags = BoolFlagGroup.ListOfAllBoolFlags(typeof(MAtosFlgs));
                // Passes first integer 0 and count 8. The count is one more than the highest
                // second index used in group 0 (7 for WR_UUOffsetX), so new indices above 7 would
                // exceed it.
                AllWRFlag = new(allFlags, 0, 8, "WXIR", null, ResetFail);
                // Passes first integer 1 and count 6, one more than the highest second index in
                // group 1 (5 for the TR_Rel flags and TR_AdcFraming).
                AllTRFlag = new(allFlags, 1, 6, "TXIR", null, ResetFail);
                // These assignments run after both groups are built. They overwrite whatever the
                // BoolFlag constructor stored for the ProcResult flags, even though WR_ProcResult
                // and TR_ProcResult were each given DCMessage.Info.
                WR_ProcResult.TRM_pos = null;
                WR_ProcResult.TRM_neg = null;
                TR_ProcResult.TRM_pos = null;
                TR_ProcResult.TRM_neg = null;
            }
        }
    }
}
