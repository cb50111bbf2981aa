/*
 * Measurement-mode commands sent as "wrselt," followed by the instance's config string. WR presets
 * also record the side flags, the current source per R channel, a transformer selection and a
 * connection-test string, and the U and R validity properties are derived from that string by
 * substring search. TR presets set only the TR flag. Arrays group some of the presets for
 * selection lists.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;
// ReSharper disable InconsistentNaming

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosMeasMode : mATOSCommand
    {
        public enum eTrafoMag
        {
            Nothing = 0,
            Trafo_H = 1,
            Trafo_X = 2,
            /// <summary>
            /// Trafo_HX equals Trafo_H plus Trafo_X numerically, though the enum is not marked as
            /// flags.
            /// </summary>
            Trafo_HX = 3,
        }
        public bool WR_H;
        public bool WR_L;
        public bool TR;
        public bool WR_I1valid;
        public bool WR_I2valid;
        /// <summary>
        /// These stay null unless a preset sets them; the auto presets use an empty string for the
        /// channel they leave unused.
        /// </summary>
        public string WR_AutoTrafoR1;
        public string WR_AutoTrafoR2;
        /// <summary>
        /// Holds the text after "wrselt,". Cmd is built from it, so HLhl sends "wrselt,HLhl".
        /// </summary>
        public string Config;
        public eTrafoMag TrafoMag;

        public bool WR_U1valid
        {
            get
            {
                // All four checks are plain substring tests. For example, "I1U1 R1|I2" makes U1
                // and R1 valid but U2 and R2 not, and the empty default makes all four false.
                return ConnectionTest.Contains("U1");
            }
        }
        public bool WR_U2valid
        {
            get
            {
                return ConnectionTest.Contains("U2");
            }
        }
        public bool WR_R1valid
        {
            get
            {
                return ConnectionTest.Contains("R1");
            }
        }
        public bool WR_R2valid
        {
            get
            {
                return ConnectionTest.Contains("R2");
            }
        }

        /// <summary>
        /// Write-only property. It copies the first two characters, so "01" gives R1 '0' and R2
        /// '1'. A shorter string throws IndexOutOfRangeException, and extra characters are ignored.
        /// </summary>
        public string Isrc
        {
            set
            {
                Isrc_R1 = value[0];
                Isrc_R2 = value[1];
            }
        }

        public string ConnectionTest = string.Empty;

        /// <summary>
        /// '0' remains for modes that never set Isrc, such as idle and every TR preset.
        /// </summary>
        public char Isrc_R1 = '0';
        public char Isrc_R2 = '0';


        public mAtosMeasMode(string caption, string cmd) : base(caption, cmd)
        {
            Config = cmd;
        }

        public mAtosMeasMode(string caption, string cmd, bool WR_H, bool WR_L, eTrafoMag trafoMag) : this(caption,
            cmd)
        {
            this.WR_H = WR_H;
            this.WR_L = WR_L;
            // The I1 and I2 validity flags follow the side flags; with both sides off they keep
            // their default false.
            if (WR_H | WR_L)
            {
                WR_I1valid = WR_H;
                WR_I2valid = WR_L;
            }
            TrafoMag = trafoMag;
        }

        public override string Cmd
        {
            get { return $"wrselt,{Config}"; }
        }

        /// <summary>
        /// Hides the base method and only forwards to it, so calls through either type run the same
        /// code.
        /// </summary>
        public new RYI_Responds ExecCommand()
        {
            return base.ExecCommand();
        }

        public new static mAtosMeasMode idle = new mAtosMeasMode("idle", "idle");

        //WR
        public new static mAtosMeasMode W_Idle = new mAtosMeasMode("WR idle", "W___", false, false, eTrafoMag.Nothing);

        /// <summary>
        /// Object initializers run after the constructor, so Isrc and ConnectionTest are added on
        /// top of the side flags and TrafoMag set there.
        /// </summary>
        public new static mAtosMeasMode HLhl = new mAtosMeasMode("HL hl", "HLhl", true, true, eTrafoMag.Trafo_HX)
        { Isrc = "12", ConnectionTest = "I1U1 R1|U2I2 R2" };
        public new static mAtosMeasMode HLh_ = new mAtosMeasMode("HL h ", "HLh_", true, true, eTrafoMag.Trafo_HX)
        { Isrc = "12", ConnectionTest = "I1U1 R1|I2" };
        public new static mAtosMeasMode HL_l = new mAtosMeasMode("HL  l", "HL_l", true, true, eTrafoMag.Trafo_HX)
        { Isrc = "12", ConnectionTest = "I1|I2U2 R2" };

        public new static mAtosMeasMode H_hl = new mAtosMeasMode("H  hl", "H_hl", true, false, eTrafoMag.Trafo_H)
        { Isrc = "11", ConnectionTest = "I1U1U2 R1R2" };
        public new static mAtosMeasMode H_h_ = new mAtosMeasMode("H  h ", "H_h_", true, false, eTrafoMag.Trafo_H)
        { Isrc = "10", ConnectionTest = "I1U1 R1" };
        public new static mAtosMeasMode H__l = new mAtosMeasMode("H   l", "H__l", true, false, eTrafoMag.Trafo_X)
        { Isrc = "01", ConnectionTest = "I1U2 R2" };

        public new static mAtosMeasMode _Lhl = new mAtosMeasMode(" L hl", "_Lhl", false, true, eTrafoMag.Trafo_H)
        { Isrc = "22", ConnectionTest = "I2U1U2 R1R2" };
        public new static mAtosMeasMode _Lh_ = new mAtosMeasMode(" L h ", "_Lh_", false, true, eTrafoMag.Trafo_H)
        { Isrc = "20", ConnectionTest = "I2U1 R1" };
        public new static mAtosMeasMode _L_l = new mAtosMeasMode(" L  l", "_L_l", false, true, eTrafoMag.Trafo_X)
        { Isrc = "02", ConnectionTest = "I2U2 R2" };

        /// <summary>
        /// The three presets in each auto group share one config string, such as "H_h_a", so the
        /// device receives the same command for all three. They differ only in the connection test
        /// and the AutoTrafo labels kept on this side.
        /// </summary>
        public new static mAtosMeasMode H_h_a_hl = new mAtosMeasMode("H h a hl", "H_h_a", true, false, eTrafoMag.Trafo_H)
        { Isrc = "11", ConnectionTest = "I1U1U2 R1R2", WR_AutoTrafoR1 = "+Rs", WR_AutoTrafoR2 = "-Rc" };//dual Shunts
        /// <summary>
        /// Extra spaces in connection strings do not change the Contains checks.
        /// </summary>
        public new static mAtosMeasMode H_h_a_h_ = new mAtosMeasMode("H h a h_", "H_h_a", true, false, eTrafoMag.Trafo_H)
        { Isrc = "11", ConnectionTest = "I1U1   R1", WR_AutoTrafoR1 = "+Rs", WR_AutoTrafoR2 = "" };
        public new static mAtosMeasMode H_h_a__l = new mAtosMeasMode("H h a _l", "H_h_a", true, false, eTrafoMag.Trafo_H)
        { Isrc = "11", ConnectionTest = "I1U2   R2", WR_AutoTrafoR1 = "", WR_AutoTrafoR2 = "-Rc" };

        public new static mAtosMeasMode _Lh_a_hl = new mAtosMeasMode(" Lh a hl", "_Lh_a", false, true, eTrafoMag.Trafo_H)
        { Isrc = "22", ConnectionTest = "I2U1U2 R1R2", WR_AutoTrafoR1 = "+Rs", WR_AutoTrafoR2 = "-Rc" };//dual Shunts
        public new static mAtosMeasMode _Lh_a_h_ = new mAtosMeasMode(" Lh a h_", "_Lh_a", false, true, eTrafoMag.Trafo_H)
        { Isrc = "22", ConnectionTest = "I2U1   R1", WR_AutoTrafoR1 = "+Rs", WR_AutoTrafoR2 = "" };
        public new static mAtosMeasMode _Lh_a__l = new mAtosMeasMode(" Lh a _l", "_Lh_a", false, true, eTrafoMag.Trafo_H)
        { Isrc = "22", ConnectionTest = "I2U2     R2", WR_AutoTrafoR1 = "", WR_AutoTrafoR2 = "-Rc" };

        public new static mAtosMeasMode H__la_hl = new mAtosMeasMode("H  la hl", "H__la", true, false, eTrafoMag.Trafo_H)
        { Isrc = "11", ConnectionTest = "I1U1U2 R1R2", WR_AutoTrafoR1 = "-Rc", WR_AutoTrafoR2 = "+Ri" };//dual Shunts
        public new static mAtosMeasMode H__la_h_ = new mAtosMeasMode("H  la h_", "H__la", true, false, eTrafoMag.Trafo_H)
        { Isrc = "11", ConnectionTest = "I1U1 R1", WR_AutoTrafoR1 = "-Rc", WR_AutoTrafoR2 = "" };
        public new static mAtosMeasMode H__la__l = new mAtosMeasMode("H  la _l", "H__la", true, false, eTrafoMag.Trafo_H)
        { Isrc = "11", ConnectionTest = "I1U2 R2", WR_AutoTrafoR1 = "", WR_AutoTrafoR2 = "+Ri" };

        public new static mAtosMeasMode _L_la_hl = new mAtosMeasMode(" L la hl", "_L_la", false, true, eTrafoMag.Trafo_H)
        { Isrc = "22", ConnectionTest = "I2U1U2 R1R2", WR_AutoTrafoR1 = "-Rc", WR_AutoTrafoR2 = "+Ri" };//dual Shunts
        public new static mAtosMeasMode _L_la_h_ = new mAtosMeasMode(" L la h_", "_L_la", false, true, eTrafoMag.Trafo_H)
        { Isrc = "22", ConnectionTest = "I2U1 R1", WR_AutoTrafoR1 = "-Rc", WR_AutoTrafoR2 = "" };
        public new static mAtosMeasMode _L_la__l = new mAtosMeasMode(" L la _l", "_L_la", false, true, eTrafoMag.Trafo_H)
        { Isrc = "22", ConnectionTest = "I2U2 R2", WR_AutoTrafoR1 = "", WR_AutoTrafoR2 = "+Ri" };

        public new static mAtosMeasMode H_hla_hl = new mAtosMeasMode("H hla hl", "H_hla", true, false, eTrafoMag.Trafo_X)
        { Isrc = "11", ConnectionTest = "I1U1 R1", WR_AutoTrafoR1 = "+Rsi", WR_AutoTrafoR2 = "" };
        public new static mAtosMeasMode _Lhla_hl = new mAtosMeasMode(" Lhla hl", "_Lhla", false, true, eTrafoMag.Trafo_X)
        { Isrc = "22", ConnectionTest = "I2U1 R1", WR_AutoTrafoR1 = "+Rsi", WR_AutoTrafoR2 = "" };

        //TR only
        public new static mAtosMeasMode T_idle = new mAtosMeasMode("TR idle", "T___") { TR = true };
        /// <summary>
        /// The TR presets use the two-argument constructor, so the WR flags stay false and TrafoMag
        /// stays Nothing.
        /// </summary>
        public new static mAtosMeasMode T_Hhl = new mAtosMeasMode("TR Hhl", "THhl") { TR = true };
        public new static mAtosMeasMode T_Llh = new mAtosMeasMode("TR Llh", "TLlh") { TR = true };
        public new static mAtosMeasMode T_Hhp = new mAtosMeasMode("TR Hhlp", "THhp") { TR = true };
        public new static mAtosMeasMode T_Llp = new mAtosMeasMode("TR Llhp", "TLlp") { TR = true };
        public new static mAtosMeasMode T_ZH = new mAtosMeasMode("Z H", "TZH") { TR = true };
        public new static mAtosMeasMode T_ZL = new mAtosMeasMode("Z L", "TZL") { TR = true };

        /// <summary>
        /// Static fields initialize in textual order, so these arrays must stay below the presets
        /// they list, or they would hold nulls. AllModes holds the WR basics plus T_Hhl and T_Llh.
        /// It leaves out idle, HLh_, HL_l, all auto presets and the other TR modes.
        /// </summary>
        public new static mAtosMeasMode[] AllModes = new[]
       {
            W_Idle, HLhl, H_hl, H_h_, H__l, _Lhl, _Lh_, _L_l,
            T_Hhl, T_Llh,
        };

        /// <summary>
        /// Holds only T_Hhl, T_Llh, T_ZH and T_ZL; T_idle, T_Hhp and T_Llp are left out.
        /// </summary>
        public new static mAtosMeasMode[] AllModesTR = new[]
        {
            T_Hhl, T_Llh, T_ZH,T_ZL
        };
        /// <summary>
        /// Matches the first eight entries of AllModes.
        /// </summary>
        public new static mAtosMeasMode[] AllModesWR = new[]
       {
            W_Idle, HLhl, H_hl, H_h_, H__l, _Lhl, _Lh_, _L_l
        };

    }
   
}
