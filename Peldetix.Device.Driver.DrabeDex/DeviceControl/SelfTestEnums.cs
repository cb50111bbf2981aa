namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Self-test groups: TR tests first, then the WR tests; eSelfTestNone selects none.
    /// </summary>
    public enum eSelfTest
    {
        eSelfTestNone,
        TRTest_AC,
        TRTest_ACNoise,
        TRTest_ASw_Ron,
        TRTest_Imp,
        TRTest_PROT_H,
        TRTest_PROT_X,
        WRTest_Start,
        WRTest_RT,
        WRDiode,
        WRClean_H,
        WRClean_X,
        WRCable,
        WRUUChannels,
    }

    /// <summary>
    /// Supply and sense side of a WR test point: PS_ then the supply (H or L) and the sensed
    /// winding(s) (h = H side, l = X side); PS_LH drives both supplies and senses the H side.
    /// </summary>
    public enum eTestRT
    {
        PS_Hh,
        PS_Hl,
        PS_LH,
        PS_Lh,
        PS_Lhl,
        PS_Ll,
    }

    /// <summary>
    /// Kind of a TR self-test point.
    /// </summary>
    public enum eTRTest
    {
        ACNoise,
        ImpH_Roff,
        ImpL_On__,
        ProtH,
        ProtX,
        Ron_H_1V,
        Ron_L_1V,
        TRspez_1V,
    }

    /// <summary>
    /// System info numbers for exeReadSysInfoSingle / exeWriteSysInfoSingle: 5 is the calibration
    /// table with its date and due date, 97 stores the main and calibration data in non-volatile
    /// memory.
    /// </summary>
    public enum InfoTypeToCastEnToInt
    {
        HWK_CalibDueDate = 5,
        SaveToEEPROM = 97,
    }
}
