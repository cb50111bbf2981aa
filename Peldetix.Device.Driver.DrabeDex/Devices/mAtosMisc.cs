/*
 * Catalogue of fixed device commands held as shared static instances, each pairing a display
 * caption with a literal command string. The class adds no behavior, so callers send these fields
 * directly. Several entries come in pairs that differ only in a trailing 1 or 0 argument, and the
 * save and read groups cover the same main, mux and calib areas.
 */
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;

// ReSharper disable CommentTypo
// ReSharper disable StringLiteralTypo
// ReSharper disable InconsistentNaming
// ReSharper disable once CheckNamespace
namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosMisc : mATOSCommand
    {
        public static mATOSCommand mAtos_TRPrinter_115k2 = new mATOSCommand("Gebe Printer 115k2", "tpr115k2");

        /// <summary>
        /// The status, info and pulse queries are single literal strings with no parameters, so the
        /// same instance can be sent again without rebuilding it.
        /// </summary>
        public static mATOSCommand WR_ClearUUCalib = new mATOSCommand("Clear UU ", "wCLU");
        public static mATOSCommand WR_WRS = new mATOSCommand("WR Status UU ", "wrs");
        public static mATOSCommand WR_FAN = new mATOSCommand("WR FAN", "wfans");
        public static mATOSCommand WR_Temp = new mATOSCommand("WR Temp", "wrt");
        public static mATOSCommand WR_wrp = new mATOSCommand("WR Proc Result", "wrp");
        public static mATOSCommand WR_Info = new mATOSCommand("Info", "wif");
        public static mATOSCommand WR_GetPSAdjust = new mATOSCommand("Get PS Adj", "mIGetAdj");
        public static mATOSCommand TR_Status = new mATOSCommand("TR Status", "T?s");

        public static mATOSCommand WR_PulseStatus = new mATOSCommand("WR Pulse Status", "wrpul?");
        public static mATOSCommand WR_PulseValuesB = new mATOSCommand("WR Pulse B", "wrpulb");

        public static mATOSCommand WR_ADS_Sync_Now = new mATOSCommand("WR ADS Sync now", "mAdsSNow");
        public static mATOSCommand WR_ADS_Sync_10ms = new mATOSCommand("WR ADS Sync 10ms", "");
        public static mATOSCommand WR_ADS_Sync_Async = new mATOSCommand("WR ADS ASync", "");
        /// <summary>
        /// Each pair from here down sends one keyword with argument 1 or 0. The TR and WR watchdog
        /// pairs use different keywords, so each side must be switched with its own command.
        /// </summary>
        public static mATOSCommand WR_Unsafe_Force = new mATOSCommand("WR Unsafe Force", "mUNSAFE 1");
        public static mATOSCommand WR_Unsafe_Auto = new mATOSCommand("WR Unsafe Auto", "mUNSAFE 0");
        public static mATOSCommand WR_RelaisWarnLamp_Auto = new mATOSCommand("mAtos Warnlampe Auto", "wLamp 1");
        public static mATOSCommand WR_RelaisWarnLamp_Off = new mATOSCommand("mAtos Warnlampe Off", "wLamp 0");
        public static mATOSCommand TR_HostWatchdog_Disable = new mATOSCommand("TR Host Watchdog Off", "gHWD 0");
        public static mATOSCommand TR_HostWatchdog_Enable = new mATOSCommand("TR Host Watchdog On", "gHWD 1");
        public static mATOSCommand WR_HostWatchdog_Disable = new mATOSCommand("WR Host Watchdog Off", "wwdt 0");
        public static mATOSCommand WR_HostWatchdog_Enable = new mATOSCommand("WR Host Watchdog On", "wwdt 1");

        /// <summary>
        /// The save commands cover three WR areas and one TR area, and the read commands below
        /// follow them in the same order.
        /// </summary>
        public static mATOSCommand WR_SaveNonVol_Main = new mATOSCommand("WR Save NonVol Main", "WNVMSAFE");
        public static mATOSCommand WR_SaveNonVol_Mux = new mATOSCommand("WR Save NonVol Mux", "WNVXSAFE");
        public static mATOSCommand WR_SaveNonVol_Calib = new mATOSCommand("WR Save NonVol Mux", "WNVCSAFE");
        public static mATOSCommand TR_SaveNonVol_Main = new mATOSCommand("TR Save NonVol Main", "TNVMSAFE");

        public static mATOSCommand WR_ReadNonVol_Main = new mATOSCommand("WR Read NonVol Main", "Wnvmread");
        public static mATOSCommand WR_ReadNonVol_Mux = new mATOSCommand("WR Read NonVol Mux", "wnvxread");
        public static mATOSCommand WR_ReadNonVol_Calib = new mATOSCommand("WR Read NonVol Mux", "Wnvcread");
        public static mATOSCommand TR_ReadNonVol_Main = new mATOSCommand("TR Read NonVol Main", "tnvmread");


    }
}
