/*
 * Builds measuring-relay commands for the primary (H) and secondary (X) windings from text relay
 * codes such as "P1-2", "S3-4" or "1-2/S3-4". Parse splits a code into a power relay pair and a
 * sense relay pair. It then stores a normal command part and an inverse one, in which each pair is
 * swapped, and ExecCommand sends one of them. Derived relays are copied from another relay with
 * the digits 1 to 3 rotated, which Next and Prev use to step to the neighbouring phase.
 * WRRelaisReverser only carries a reversal policy that WRTrafoMagOptimizer reads and sends nothing
 * to the device.
 */
using System;
using System.Linq;
using System.Text;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.TransformerTable;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

public abstract class WRRelais : mATOSCommand
{
    public enum RelInv
    {
        normal = 0,
        invers = 1,
    }

    /// <summary>
    /// Picks the digit rotation used when a relay is derived from another: none copies, next3 maps
    /// 1 to 2, 2 to 3 and 3 to 1, and prev3 rotates the other way.
    /// </summary>
    public enum Modifier
    {
        none = 0,
        next3 = 1,
        prev3 = 2
    }

    /// <summary>
    /// Winding side character, 'H' or 'X' in the subclasses; the constructors set it before Parse
    /// runs.
    /// </summary>
    public char RelSide;

    public string PwrH { get; private set; }
    public string PwrL { get; private set; }

    public string SnsH { get; private set; }
    public string SnsL { get; private set; }

    /// <summary>
    /// Relay part of the command without the prefix from Cmd; the inverse form has high and low
    /// swapped in every pair, e.g. "P 1,2" and "P 2,1".
    /// </summary>
    string _RelCmd;
    string _RelCmdInvers;

    /// <summary>
    /// Full commands are Cmd followed by the relay part, so a derived relay uses its own side's Cmd
    /// rather than the one of the relay it was copied from.
    /// </summary>
    public string RelCmd => Cmd + _RelCmd;
    public string RelCmdInvers => Cmd + _RelCmdInvers;

    public string GetRelCmd(bool Invers = false)
    {
        return Invers ? RelCmdInvers : RelCmd;
    }

    [Obsolete]
    public RYI_Responds ExecCommand() => ExecCommand(RelInv.normal);
    /// <summary>
    /// Sends either the normal or the swapped command; a value outside RelInv throws before
    /// anything is sent.
    /// </summary>
    public RYI_Responds ExecCommand(RelInv Invers)
    {
        return Invers switch
        {
            RelInv.normal => ExecCmd(RelCmd),
            RelInv.invers => ExecCmd(RelCmdInvers),
            _ => throw new ArgumentOutOfRangeException(nameof(Invers), Invers, null)
        };
    }

    protected WRRelais(char relside, string name)
        : base(name, $"MR{relside}")
    {
        RelSide = relside;

        // Every branch of Parse assigns all four relay fields and both command parts.
        Parse(name);
    }

    /// <summary>
    /// Derives a new WRRelais
    /// </summary>
    /// <param name="relside">MRH or MRX is computed on demand so we take no CMD from other relais</param>
    /// <param name="rel">the relais we derive from</param>
    /// <param name="modi">an investigated  value</param>
    protected WRRelais(char relside, WRRelais rel, Modifier modi) : base(rel.Caption, $"MR{relside}")
    {
        RelSide = relside;
        switch (modi)
        {
            case Modifier.none:
                CopyValues(rel, Modifier_none);
                break;
            case Modifier.next3:
                CopyValues(rel, Modifier_Next3);
                break;
            case Modifier.prev3:
                CopyValues(rel, Modifier_Prev3);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(modi), modi, null);
        }
    }

    /// <summary>
    /// Applies the modifier to every relay field and to both command parts but passes the source
    /// caption on unchanged, so a rotated relay shows the caption of the relay it came from.
    /// </summary>
    void CopyValues(WRRelais rel, Func<string, string> modi)
    {
        PwrH = modi(rel.PwrH);
        PwrL = modi(rel.PwrL);

        SnsH = modi(rel.SnsH);
        SnsL = modi(rel.SnsL);

        SetCapCmdCmdI(rel.Caption, Cmd, modi(rel._RelCmd), modi(rel._RelCmdInvers));
    }

    void SetCapCmdCmdI(string caption, string cmd, string Rel, string RelInvers)
    {
        Set(caption);
        _RelCmd = Rel;
        _RelCmdInvers = RelInvers;
    }

    void Parse(string name)
    {
        // Removes every H, X and MR anywhere in the code, not only a prefix: "MRH 1-2/S3-4"
        // becomes "1-2/S3-4". Below, hyphens and commas both separate the two relays of a pair.
        string Instr = name.Replace("H", "").Replace("X", "").Replace("MR", "").Trim(); // ignore H or X and MR

        // Empty code, as used by RelIdle: all relays are empty, the caption is "," and both
        // command parts are " ,".
        if (Instr == "")
        {
            PwrH = "";
            PwrL = "";
            SnsH = "";
            SnsL = "";
            SetCapCmdCmdI(PwrH + "," + PwrL, $"MR{RelSide}", $" {PwrH},{PwrL}", $" {PwrL},{PwrH}");
        }
        else if (Instr.StartsWith("S") | Instr.StartsWith("/S"))
        {
            // Sense-only code: "S3-4" gives SnsH 3 and SnsL 4 with no power relays; a single
            // number leaves SnsL empty.
            var RelNrs = Instr.Replace("/S", "").Replace("S", "").Replace("-", ",").Split(',');
            PwrH = "";
            PwrL = "";
            SnsH = RelNrs[0];
            SnsL = RelNrs.Length > 1 ? RelNrs[1] : "";

            SetCapCmdCmdI($"S {SnsH},{SnsL}", $"MR{RelSide}", $"S {SnsH},{SnsL}", $"S {SnsL},{SnsH}");
        }
        else if (Instr.StartsWith("P"))
        {
            // Power-only code: "P1-2" gives "P 1,2" and the inverse "P 2,1"; "P-" splits into two
            // empty strings, giving the command part "P ," used by RelIdlePwr.
            var RelNrs = Instr.Replace("P", "").Replace("-", ",").Split(',');
            PwrH = RelNrs[0];
            PwrL = RelNrs.Length > 1 ? RelNrs[1] : "";
            SnsH = string.Empty;
            SnsL = string.Empty;

            SetCapCmdCmdI($"P {PwrH},{PwrL}", $"MR{RelSide}", $"P {PwrH},{PwrL}", $"P {PwrL},{PwrH}");
        }

        else if (Instr.Contains("/S"))
        {
            // Combined code: the part before the slash is the power pair and the part after it is
            // the sense pair; "1-2/S3-4" gives "PS 1,2,3,4" and the inverse "PS 2,1,4,3".
            var AllRel = Instr.Split('/');
            var PwrRel = AllRel[0].Replace("-", ",").Split(',');
            PwrH = PwrRel[0];
            PwrL = PwrRel.Length > 1 ? PwrRel[1] : "";

            var SensRel = AllRel[1].Replace("S", "").Replace("-", ",").Split(',');

            SnsH = SensRel[0];
            SnsL = SensRel.Length > 1 ? SensRel[1] : "";

            SetCapCmdCmdI($"PS {PwrH},{PwrL},{SnsH},{SnsL}", $"MR{RelSide}", $"PS {PwrH},{PwrL},{SnsH},{SnsL}", $"PS {PwrL},{PwrH},{SnsL},{SnsH}");
        }
        else
        {
            // Bare numbers are read as a power pair: "1-2" gives the command part " 1,2", with a
            // leading space where the other forms have a letter.
            var Numbers = Instr.Replace("-", ",").Split(',');
            PwrH = Numbers[0];
            PwrL = Numbers.Length > 1 ? Numbers[1] : "";
            SnsH = "";
            SnsL = "";

            SetCapCmdCmdI($"{PwrH},{PwrL}", $"MR{RelSide}", $" {PwrH},{PwrL}", $" {PwrL},{PwrH}");
        }
    }

    int Diff(WRRelais old)
    {
        var diff = 0;
        var m = string.Compare(this.PwrH, old.PwrH, StringComparison.Ordinal);
        var x = string.Compare(this.PwrL, old.PwrL, StringComparison.Ordinal);

        if (m != 0) diff++;
        if (x != 0) diff++;

        return (diff);
    }


    public static string Modifier_none(string s) => s;

    /// <summary>
    /// Works character by character, so multi-digit numbers are rotated digit by digit while 0 and
    /// all other characters stay the same: "PS 1,2,3,4" becomes "PS 2,3,1,4".
    /// </summary>
    public static string Modifier_Next3(string next)
    {
        var sb = new StringBuilder();
        foreach (char c in next)
            switch (c)
            {
                case '0':
                    sb.Append('0');
                    break;
                case '1':
                    sb.Append('2');
                    break;
                case '2':
                    sb.Append('3');
                    break;
                case '3':
                    sb.Append('1');
                    break;
                default:
                    sb.Append(c);
                    break;
            }


        return sb.ToString();
    }

    /// <summary>
    /// Undoes Modifier_Next3 by mapping 1 to 3, 2 to 1 and 3 to 2: "PS 2,3,1,4" returns to "PS
    /// 1,2,3,4", so Prev after Next gives back the original relays.
    /// </summary>
    public static string Modifier_Prev3(string prev)
    {
        var sb = new StringBuilder();
        foreach (char c in prev)
            switch (c)
            {
                case '0':
                    sb.Append('0');
                    break;
                case '1':
                    sb.Append('3');
                    break;
                case '2':
                    sb.Append('1');
                    break;
                case '3':
                    sb.Append('2');
                    break;
                default:
                    sb.Append(c);
                    break;
            }


        return sb.ToString();
    }
}

/// <summary>
/// Primary-side relay. Its code comes from the Prim part of a relay combination, and Next and Prev
/// return new rotated copies, leaving this instance unchanged.
/// </summary>
public class WRRelaisH : WRRelais
{
    public WRRelaisH(string Name) : base('H', Name) { }
    public WRRelaisH(WRRelais rel, Modifier modifier = Modifier.none) : base('H', rel, modifier) { }
    public WRRelaisH(RelaisCodeCombi relCombi) : this(((RelaisCodeBase)relCombi.Prim).Bez) { }
    public WRRelaisH Next() => new(this, Modifier.next3);
    public WRRelaisH Prev() => new(this, Modifier.prev3);

    /// <summary>
    /// Shared idle settings: "" selects no relays at all, and "P-" selects an empty power pair with
    /// the command part "P ,".
    /// </summary>
    public static WRRelaisH RelIdle = new("");
    public static WRRelaisH RelIdlePwr = new("P-");
}

/// <summary>
/// Secondary-side counterpart of WRRelaisH, built from the Sec part of a relay combination.
/// </summary>
public class WRRelaisX : WRRelais
{
    public WRRelaisX(string Name) : base('X', Name) { }
    public WRRelaisX(WRRelais rel,Modifier modifier = Modifier.none) : base('X', rel, modifier) { }
    public WRRelaisX(RelaisCodeCombi relCombi) : this(((RelaisCodeBase)relCombi.Sec).Bez) { }
    public WRRelaisX Next() => new(this, Modifier.next3);
    public WRRelaisX Prev() => new(this, Modifier.prev3);

    public static WRRelaisX RelIdle = new("");
    public static WRRelaisX RelIdlePwr = new("P-");
}
/// <summary>
/// Turns the power relays of a secondary relay into sense relays: PwrH 1 and PwrL 2 become "S1-2",
/// which parses to SnsH 1 and SnsL 2 with no power relays.
/// </summary>
public class WRRelaisXsns : WRRelaisX
{
    public WRRelaisXsns(WRRelaisX relx) : base("S" + relx.PwrH + "-" + relx.PwrL) { }
}
/// <summary>
/// For PwrH 1 and PwrL 2, the text "-0123 /S1-2" parses to an empty PwrH, PwrL "0123 " with its
/// trailing space, and the sense pair 1,2, giving "PS ,0123 ,1,2".
/// </summary>
public class WRRelaisXshort : WRRelaisX
{
    public WRRelaisXshort(WRRelaisX relx) : base("-0123 /S" + relx.PwrH + "-" + relx.PwrL) { }
}

/// <summary>
/// Holds only a reversal policy for WRTrafoMagOptimizer.SetRelaisReverse; ExecCommand refuses to
/// run it as a device command.
/// </summary>
public class WRRelaisReverser : mATOSCommand
{
    public enum eWRRelaisRev
    {
        Normal = 0,
        Invers = 1,
        Optimized = 2,
        NotOptimized = 3,
        AlwaysChange = 4
    }

    public eWRRelaisRev ReverseState { get; }

    public WRRelaisReverser(string Caption, eWRRelaisRev Rev) : base(Caption)
    {
        ReverseState = Rev;
    }

    public override RYI_Responds ExecCommand() => RYI_Responds.cRYI_NotAllowd;

    public static WRRelaisReverser AlwaysNormal = new WRRelaisReverser("=", eWRRelaisRev.Normal);
    public static WRRelaisReverser AlwaysInvers = new WRRelaisReverser("X", eWRRelaisRev.Invers);

    public static WRRelaisReverser Optimized = new WRRelaisReverser("Opt", eWRRelaisRev.Optimized);
    public static WRRelaisReverser NotOptimized = new WRRelaisReverser("NotOpt", eWRRelaisRev.NotOptimized);
    public static WRRelaisReverser AlwaysChange = new WRRelaisReverser("X=X=", eWRRelaisRev.AlwaysChange);

    /// <summary>
    /// The five shared policies in enum order.
    /// </summary>
    public static WRRelaisReverser[] All = { AlwaysNormal, AlwaysInvers, Optimized, NotOptimized, AlwaysChange};
}
