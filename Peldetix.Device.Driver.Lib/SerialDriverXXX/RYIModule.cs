/*
 * Defines the addressable modules. Each module pairs an eMod address with eCmd command bits into a
 * one-byte Code and carries a display name that ToString returns. Static instances cover every
 * address with the plain command bits, and the GlbA and GlbB addresses also with the S0 to S2
 * variants. ModAll collects the eleven plain instances.
 */
namespace Peldetix.Device.Driver.Lib.SerialDriverXXX;

/// <summary>
/// Akion Modules.
/// </summary>
public class RYIModule
{
    /// <summary>
    /// Command bits.
    /// </summary>
    public enum eCmd : int
    {
        Cmd = 0x40,
        Cmd_S0 = 0xA0,
        Cmd_S1 = 0xC0,
        Cmd_S2 = 0xE0,
    }

    public enum eMod : int
    {
        ModUUa = 0,
        ModUUb,
        ModUUc,
        ModUUd,
        /// <summary>
        /// Values 4 and 7 to 10 have no module.
        /// </summary>
        ModWR14 = 5,
        ModFCI,
        ModIU = 11,
        ModLDU,
        ModPCU,
        ModGlbA,
        ModGlbB
    }

    public eMod Adr;
    public string Name;
    public byte Code;
    public eCmd Cmd;

    // ReSharper disable InconsistentNaming

    public RYIModule(eMod _Adr, string _Name)
    {
        Adr = _Adr;
        Name = _Name;
        Cmd = eCmd.Cmd;
        // Addresses fit in the low four bits and the command values use only higher bits, so OR
        // combines them without overlap; for example, ModGlbA gives 14 | 0x40 = 0x4E.
        Code = (byte)((byte)_Adr | (byte)Cmd);
    }

    public RYIModule(eMod _Adr, eCmd _Cmd, string _Name)
    {
        Adr = _Adr;
        Name = _Name;
        Cmd = _Cmd;
        // For example, GlbB with Cmd_S2 gives 15 | 0xE0 = 0xEF.
        Code = (byte)((byte)_Adr | (byte)_Cmd);
    }

    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// Static fields are initialised in textual order, so these instances must stay above ModAll,
    /// which would otherwise hold nulls.
    /// </summary>
    public static RYIModule ModUUa = new (eMod.ModUUa, "UUa");

    public static RYIModule ModUUb = new (eMod.ModUUb, "UUb");
    public static RYIModule ModUUc = new (eMod.ModUUc, "UUc");
    public static RYIModule ModUUd = new (eMod.ModUUd, "UUd");
    public static RYIModule ModWR14 = new (eMod.ModWR14, "WR14");
    public static RYIModule ModFCID = new (eMod.ModFCI, "FCI");
    public static RYIModule ModIU = new (eMod.ModIU, "IU");
    public static RYIModule ModLDU = new (eMod.ModLDU, "LDU");
    public static RYIModule ModPCU = new (eMod.ModPCU, "PCU");

    public static RYIModule ModGlbA = new (eMod.ModGlbA, "GlbA");
    public static RYIModule ModGlbB = new (eMod.ModGlbB, "GlbB");

    public static RYIModule ModGlbA_S0 = new (eMod.ModGlbA, eCmd.Cmd_S0, "GlbA,S0");
    public static RYIModule ModGlbA_S1 = new (eMod.ModGlbA, eCmd.Cmd_S1, "GlbA,S1");
    public static RYIModule ModGlbA_S2 = new (eMod.ModGlbA, eCmd.Cmd_S2, "GlbA,S2");
    public static RYIModule ModGlbB_S0 = new (eMod.ModGlbB, eCmd.Cmd_S0, "GlbB,S0");
    public static RYIModule ModGlbB_S1 = new (eMod.ModGlbB, eCmd.Cmd_S1, "GlbB,S1");
    public static RYIModule ModGlbB_S2 = new (eMod.ModGlbB, eCmd.Cmd_S2, "GlbB,S2");

    /// <summary>
    /// All modules.
    /// </summary>
    public static RYIModule[] ModAll = { ModUUa, ModUUb, ModUUc, ModUUd, ModWR14, ModFCID, ModIU, ModLDU, ModPCU, ModGlbA, ModGlbB };

    // ReSharper restore InconsistentNaming
}
