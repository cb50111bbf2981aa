/*
 * Gain settings for the two voltage channels and current gain limits for the H and L channels.
 * Each is a command object whose caption and command are built from a channel name. Voltage gains
 * are fixed presets, and GetOptimalGain picks one of two presets from the expected voltage.
 */
using System;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{

    public class WRUUGain : mATOSCommand, ICaption
    {
        public WRUUGain(string Channel, string caption, string cmd)
        {
            // Channel 1 with caption "auto " and command "0,3" gives the caption "U1_auto " and
            // the command "mgu1,0,3"; the empty command of Gain_unkn gives "mgu1,".
            Set($"U{Channel}_" + caption, $"mgu{Channel}," + cmd);
        }
    }

    public class WRUU1Gain : WRUUGain
    {
        public WRUU1Gain(string caption, string cmd) : base("1", caption, cmd) { }

        /// <summary>
        /// auto and 0123 send the same command.
        /// </summary>
        public static readonly WRUU1Gain Gain_Uauto = new("auto ", "0,3");
        public static readonly WRUU1Gain Gain_U0___ = new("0    ", "0,0");
        public static readonly WRUU1Gain Gain_U_1__ = new("01   ", "0,1");
        public static readonly WRUU1Gain Gain_U__2_ = new("012  ", "0,2");
        public static readonly WRUU1Gain Gain_U___3 = new("0123 ", "0,3");
        public static readonly WRUU1Gain Gain_unkn = new("?", "");

        /// <summary>
        /// A magnitude above 20 picks 0,0 and anything else picks 0,1: -25 gives Gain_U0___, and
        /// exactly 20 gives Gain_U_1__.
        /// </summary>
        public static WRUU1Gain GetOptimalGain(double u1)
        {
            return Math.Abs(u1) > 20 ? Gain_U0___ : Gain_U_1__;
        }
        
        /// <summary>
        /// Selection list without Gain_unkn.
        /// </summary>
        public static readonly object[] AllGainU = { Gain_Uauto, Gain_U0___, Gain_U_1__, Gain_U__2_, Gain_U___3 };
    }

    public class WRUU2Gain : WRUUGain
    {
        public WRUU2Gain(string caption, string cmd) : base("2", caption, cmd) { }

        public static readonly WRUU2Gain Gain_Uauto = new("auto ", "0,3");
        public static readonly WRUU2Gain Gain_U0___ = new("0    ", "0,0");
        public static readonly WRUU2Gain Gain_U_1__ = new("01   ", "0,1");
        public static readonly WRUU2Gain Gain_U__2_ = new("012  ", "0,2");
        public static readonly WRUU2Gain Gain_U___3 = new("0123 ", "0,3");
        public static readonly WRUU2Gain Gain_unkn = new("?", "");

        public static WRUU2Gain GetOptimalGain(double u2)
        {
            return Math.Abs(u2) > 20 ? Gain_U0___ : Gain_U_1__;
        }

        public static readonly object[] AllGainU = { Gain_Uauto,Gain_U0___, Gain_U_1__, Gain_U__2_, Gain_U___3 };
    }

    public class WRIUGain : mATOSCommand, ICaption
    {
        public WRIUGain(string Channel, string caption, string cmd)
        {
            // Only 0 to 3 are passed through; any other text, empty included, sends 3 while the
            // caption keeps the given text. For example, ("x", "5") on H gives the caption
            // "MIGAINMAXH_x" and the command "mIGAINMAXH 3".
            if (cmd == "0" || cmd == "1" || cmd == "2" || cmd == "3")
                Set($"MIGAINMAX{Channel}_" + caption, $"mIGAINMAX{Channel} " + cmd);
            else
                Set($"MIGAINMAX{Channel}_" + caption, $"mIGAINMAX{Channel} 3");
        }
    }
    public class WRIUGainH : WRIUGain
    {
        public WRIUGainH(string caption,string cmd) : base("H", caption, cmd) { }
    }
    public class WRIUGainL : WRIUGain
    {
        public WRIUGainL(string caption, string cmd) : base("L", caption, cmd) { }
    }
}
