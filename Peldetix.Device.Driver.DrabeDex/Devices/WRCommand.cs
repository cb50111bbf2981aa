/*
 * Builds command objects for the device's protection mode, protection level and per-supply
 * compensation, each passing a caption and a command string to the mATOSCommand base through Set.
 * WRPS groups optional diode, DU and compensation sub-commands for supply H or L and runs them
 * together, folding their results into one pass/fail response. Static readonly instances provide
 * ready-made commands for the common settings.
 */
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Protect Command
    /// </summary>
    public class WRProtect : mATOSCommand
    {
        public enum eProtect
        {
            AutoAuto,
            OnH,
            OnL
        }

        /// <summary>
        /// protect autoauto/onH/onL (sets and resets limit)
        /// </summary>
        public WRProtect(eProtect prot, string Caption) : base(Caption)
        {
            // Each enum value maps to its own command text; a value cast from outside the three
            // members matches no case, so Set is never called for it.
            switch (prot)
            {
                case eProtect.AutoAuto:
                    Set(Caption, "mPROT");
                    break;
                case eProtect.OnH:
                    Set(Caption, "mPROTH");
                    break;
                case eProtect.OnL:
                    Set(Caption, "mPROTL");
                    break;
            }
        }

        //   Overcurrent (Bit 6) disable = off = protect Auto Auto
        //   limit H enabled Bit5 = enabled
        //   limit L enabled Bit4 = disable ?
        public static readonly WRProtect WRProtect_auto = new WRProtect(eProtect.AutoAuto, "Auto");
        public static readonly WRProtect WRProtect_OnH = new WRProtect(eProtect.OnH, "OnH");
        public static readonly WRProtect WRProtect_OnL = new WRProtect(eProtect.OnL, "OnL");
        /// <summary>
        /// Lists the three presets in enum order, so the array can be indexed the same way as
        /// eProtect.
        /// </summary>
        public static readonly WRProtect[] AllProtects = new WRProtect[] { WRProtect_auto, WRProtect_OnH, WRProtect_OnL };
    }

    public class WRProtectLevel : mATOSCommand
    {
        public enum eProtectLevel
        {
            High = 'H',
            Default = 'D',
            Low = 'L',
        }
        /// <summary>
        /// Protect level for HS and LS
        /// </summary>
        public WRProtectLevel(char Mod, eProtectLevel protLevel) : base("PROTLevel")
        {
            string Caption = $"PROTLevel {Mod} {protLevel}";
            // The enum's underlying char is sent, not its name. For example, Mod 'H' with Default
            // gives caption "PROTLevel H Default" and command "mPROTUH D".
            Set(Caption, $"mPROTU{Mod} {(char)protLevel}");
        }
    }

    public class WRProtectLevelH : WRProtectLevel
    {
        /// <summary>
        /// Fixes the module char to 'H', so only the level varies between instances.
        /// </summary>
        public WRProtectLevelH(eProtectLevel protlevel) : base('H', protlevel) { }
        public static readonly WRProtectLevelH Default = new WRProtectLevelH(eProtectLevel.Default);
        public static readonly WRProtectLevelH High = new WRProtectLevelH(eProtectLevel.High);
    }
    public class WRPS : mATOSCommand
    {
        public readonly char PS;
        public WRPSDiode Diode;
        public WRPSDU DU;
        public WRPSComp Comp;
        public WRPS(char ps) : base("WRPS" + ps.ToString())
        {
            // Only supplies 'H' and 'L' are accepted; any other char throws before PS is assigned.
            switch (ps)
            {
                case 'H':
                case 'L':
                    PS = ps;
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Runs Diode, DU and Comp in that order and ORs a failure bit for each. A failing step
        /// does not stop the later ones. A null sub-command counts as OK, so with all three null
        /// the result is cRYI_Ok.
        /// </summary>
        public RYI_Responds ExecCommand()
        {
            int i = 0;
            i |= (Diode?.ExecCommand().IsNotOk() ?? false) ? 1 : 0;
            i |= (DU?.ExecCommand().IsNotOk() ?? false) ? 1 : 0;
            i |= (Comp?.ExecCommand().IsNotOk() ?? false) ? 1 : 0;
            return i == 0 ? RYI_Responds.cRYI_Ok : RYI_Responds.cRYI_Fail;
        }
        public override string ToString()
        {
            // Null sub-commands format as empty text, leaving only their separating spaces.
            return $"{PS} {Diode} {DU} {Comp}";
        }
    }
    public class WRPS_H : WRPS
    {
        public WRPS_H() : base('H') { }
    }
    public class WRPS_L : WRPS
    {
        public WRPS_L() : base('L') { }
    }
    public class WRPSComp : mATOSCommand, ICaption
    {
        public readonly char PS, Comp;
        public char StateShort
        {
            get
            {
                return Comp;
            }
        }
        public enum eComp
        {
            Zero = '@', // [@00]
            Low = 'D',  // [@04]
            Med = 'H',  // [@08]
            High = 'N', // [@15]
            Max = 'Z'   // [@24]
        }
        public WRPSComp(char ps, eComp comp, string Caption = null) : this(ps, (char)comp, Caption)
        { }
        /// <summary>
        /// A null or empty string becomes ' ', which the char constructor rejects with
        /// ArgumentOutOfRangeException, so empty input never yields a command.
        /// </summary>
        public WRPSComp(char ps, string comp, string Caption = null)
                : this(ps, string.IsNullOrEmpty(comp) ? ' ' : comp[0], Caption)
        { }

        public WRPSComp(char ps, char comp, string Caption = null)
        {
            PS = ps;
            switch (ps)
            {
                case 'H':
                case 'L':
                    // Accepts any ASCII letter or '@', so values outside eComp are allowed through
                    // the char overloads.
                    if (('A' <= comp && comp <= 'Z') || ('a' <= comp && comp <= 'z') || '@' == comp)
                    {
                        // Without a caption the default is built from supply and code, e.g. 'H'
                        // with 'D' gives "PSH:Comp D" and command "WCOMPH D".
                        Set(string.IsNullOrEmpty(Caption) ? $"PS{PS}:Comp {comp}" : Caption, $"WCOMP{PS} {comp}");
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(comp), comp, null);
                    }
                    Comp = comp;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(ps), ps, null);
            }
        }
        /// <summary>
        /// One preset per supply and eComp level; the caption carries only the level name, so the H
        /// and L presets share captions.
        /// </summary>
        public static WRPSComp PSH_Comp_Zero = new WRPSComp('H', eComp.Zero, "Zero");
        public static WRPSComp PSL_Comp_Zero = new WRPSComp('L', eComp.Zero, "Zero");
        public static WRPSComp PSH_Comp_Low = new WRPSComp('H', eComp.Low, "Low");
        public static WRPSComp PSL_Comp_Low = new WRPSComp('L', eComp.Low, "Low");
        public static WRPSComp PSH_Comp_Med = new WRPSComp('H', eComp.Med, "Med");
        public static WRPSComp PSL_Comp_Med = new WRPSComp('L', eComp.Med, "Med");
        public static WRPSComp PSH_Comp_High = new WRPSComp('H', eComp.High, "High");
        public static WRPSComp PSL_Comp_High = new WRPSComp('L', eComp.High, "High");
        public static WRPSComp PSH_Comp_Max = new WRPSComp('H', eComp.Max, "Max");
        public static WRPSComp PSL_Comp_Max = new WRPSComp('L', eComp.Max, "Max");
    }
}
