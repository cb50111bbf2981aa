namespace Peldetix.Device.Driver.Lib.SerialDriver;

/// <summary>
/// Response codes of <see cref="RYI_Responds"/> under the names the test commands switch on.
/// </summary>
public static class RYI_Codes
{
    public const byte TERMINATOR_Ok = RYI_Responds.RYI_Ok;
    public const byte TERMINATOR_RspOutOfRange = RYI_Responds.RYI_Range;
    public const byte TERMINATOR_RspForbidden = RYI_Responds.RYI_NotAllowed;
    /// <summary>A data answer (test values), the same code as RYI_Term.</summary>
    public const byte TERMINATOR_L0k_xFormNoLoad = RYI_Responds.RYI_Term;
}

/// <summary>
/// Response codes under the names the WR discharge loop switches on: a status poll answers Ok (a
/// data line with a result), Timeout (no result came with it) or a spurious answer.
/// </summary>
public static class RYI_ResponseCode
{
    public const byte Ok = RYI_Responds.RYI_Term;
    public const byte Timeout = RYI_Responds.RYI_NoResult;
    public const byte SpuriousResp = RYI_Responds.RYI_Error;
}
