/*
 * Defines the gain-range commands as fixed static instances, each pairing a seven-character
 * caption with a command string. Each command family ("tgn", "tgx", "tgit") carries two numbers.
 * They are equal for a fixed range and span the family's full range for auto. The arrays list the
 * auto and fixed entries of each family so they can be offered for selection. The "?" entries have
 * empty commands and serve as unknown placeholders.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class TRGainMode : mATOSCommand
    {
        /// <summary>
        /// Every static instance in this class passes an empty string here.
        /// </summary>
        public string Rel;

        public TRGainMode(string caption, string Rel, string cmd) : base(caption, cmd)
        {
            this.Rel = Rel;
        }

        /// <summary>
        /// Only defers to the base handling, so unlike the frequency command it accepts whatever
        /// the base accepts.
        /// </summary>
        public override void ExecResp(RYI_Responds rsp)
        {
            base.ExecResp(rsp);
        }

        // Fixed gain assignments

        public static readonly TRGainModeN Gain_Auto_ = new(caption: "NX Auto", Rel: "", cmd: "tga");
        /// <summary>
        /// Auto for N spans ranges 0 to 5. The fixed entries below repeat one index twice.
        /// </summary>
        public static readonly TRGainModeN Gain_Nauto = new(caption: "N auto ", Rel: "", cmd: "tgn,0,5");
        public static readonly TRGainModeN Gain_N0___ = new(caption: "N0     ", Rel: "", cmd: "tgn,0,0");
        public static readonly TRGainModeN Gain_N_1__ = new(caption: "N1     ", Rel: "", cmd: "tgn,1,1");
        public static readonly TRGainModeN Gain_N__2_ = new(caption: "N2     ", Rel: "", cmd: "tgn,2,2");
        public static readonly TRGainModeN Gain_N___3 = new(caption: "N3     ", Rel: "", cmd: "tgn,3,3");
        public static readonly TRGainModeN Gain_N___4 = new(caption: "N4     ", Rel: "", cmd: "tgn,4,4");
        public static readonly TRGainModeN Gain_N___5 = new(caption: "N5     ", Rel: "", cmd: "tgn,5,5");

        public static readonly TRGainModeX Gain_Xauto = new(caption: "X auto ", Rel: "", cmd: "tgx,0,5");
        public static readonly TRGainModeX Gain_X0___ = new(caption: "X0     ", Rel: "", cmd: "tgx,0,0");
        public static readonly TRGainModeX Gain_X_1__ = new(caption: "X1     ", Rel: "", cmd: "tgx,1,1");
        public static readonly TRGainModeX Gain_X__2_ = new(caption: "X2     ", Rel: "", cmd: "tgx,2,2");
        public static readonly TRGainModeX Gain_X___3 = new(caption: "X3     ", Rel: "", cmd: "tgx,3,3");
        public static readonly TRGainModeX Gain_X___4 = new(caption: "X4     ", Rel: "", cmd: "tgx,4,4");
        public static readonly TRGainModeX Gain_X___5 = new(caption: "X5     ", Rel: "", cmd: "tgx,5,5");

        /// <summary>
        /// Limits X to ranges 0 to 2 and is left out of AllGainX.
        /// </summary>
        public static readonly TRGainModeX Gain_X012_ = new TRGainModeX(caption: "X012   ", Rel: "", cmd: "tgx,0,2");


        /// <summary>
        /// Captions are "?" and commands are empty, so these mark an unknown gain rather than
        /// something to send.
        /// </summary>
        public static readonly TRGainModeN GainN_unkn = new(caption: "?", Rel: "", cmd: "" );
        public static readonly TRGainModeX GainX_unkn = new(caption: "?", Rel: "", cmd: "");
        public static readonly TRGainModeI GainI_unkn = new(caption: "?", Rel: "", cmd: "");

        /// <summary>
        /// These arrays are typed TRGainMode[], so they hold the N and X instances through their
        /// base type.
        /// </summary>
        public static readonly TRGainMode[] AllGainN =
        {
            Gain_Nauto,
            Gain_N0___,
            Gain_N_1__,
            Gain_N__2_,
            Gain_N___3,
            Gain_N___4,
            Gain_N___5,
        };
        public static readonly TRGainMode[] AllGainX =
        {
            Gain_Xauto,
            Gain_X0___,
            Gain_X_1__,
            Gain_X__2_,
            Gain_X___3,
            Gain_X___4,
            Gain_X___5,
        };

        public static readonly TRGainModeI Gain_Itauto = new(caption: "I auto ", Rel: "", cmd: "tgit,0,3");
        public static readonly TRGainModeI Gain_It0___ = new(caption: "I0     ", Rel: "", cmd: "tgit,0,0");
        public static readonly TRGainModeI Gain_It_1__ = new(caption: "I1     ", Rel: "", cmd: "tgit,1,1");
        public static readonly TRGainModeI Gain_It__2_ = new(caption: "I2     ", Rel: "", cmd: "tgit,2,2");
        public static readonly TRGainModeI Gain_It___3 = new(caption: "I3     ", Rel: "", cmd: "tgit,3,3");

        public static readonly TRGainModeI[] AllGainIt =
        {
            Gain_Itauto,
            Gain_It0___,
            Gain_It_1__,
            Gain_It__2_,
            Gain_It___3,
        };
    }
}
