/*
 * Enumerations shared across the transformer table, with explicit numeric values. WS numbers
 * winding systems from Primary = 1, and TerminalNames indexes its label sets with that value minus
 * one. The WS numbering must therefore stay contiguous.
 */
namespace Peldetix.Device.TransformerTable.Transformer
{
    public enum WS : int
    {
        /// <summary>
        /// No (0) is the only member below Primary, and TerminalNames.GetTermName computes index -1
        /// for it.
        /// </summary>
        No = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 3,
        Quaternary = 4,
        Quinary = 5,
        Senary = 6,
        Septenary = 7,
        Octonary = 8,
        Nonary = 9,
        Denary = 10
    }

    public enum eFlux : int
    {
        unkn = 0,
        _1P_1M_0 = 1,
        _1P_0M5_0M5_ = 2,
        _1P_1M = 3,
        _1P_1P_1P = 4,
        _1P_x_x = 5
    }

    public enum eMag : int
    {
        Opt = 0,
        NotOpt = 1,
        Unk = 2
    }

    public enum ePPPN : int
    {
        unkn = 0,
        PPPP = 1,
        PPPN = 2,
        PNPP = 3,
        PNPN = 4,
        xxPP = 5,
        xxPN = 6,
        PPxx = 7,
        PNxx = 8,
        AH1H0_Rs_Rc = 9,
        AH1H0_Rsc = 10,
        AH1X1_Rsi = 11,
        AX1X0_Rc_Ri = 12,
        AX1X0_Rci = 13,
        HRT = 14,
        PST_RH_PP = 15,
        PST_RH_PN = 16,
        PST_RX_PP = 17,
        PST_RX_PN = 18,
        PST_RHX = 19
    }

    public enum eTR2VR : int
    {
        _1_000 = 0,
        _1_732 = 1,
        _0_577 = 2,
        _3_000 = 3,
        _0_333 = 4
    }

    public enum eUnit : int
    {
        Voltage = 0,
        Current = 1
    }

    public enum measTR2TR : int
    {
        _1_000 = 0,
        _0_666 = 1,
        _1_500 = 2,
        _2_000 = 3,
        _0_500 = 4,
        _3_000 = 5,
        _0_333 = 6,
        _0_577 = 7
    }
}
