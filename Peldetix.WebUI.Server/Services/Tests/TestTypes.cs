namespace Peldetix.WebUI.Server.Services.Tests;

/// <summary>
/// Self tests the client can pick by name (see SelfTestHelpers).
/// </summary>
public enum SelfTestType
{
    UnknownSelfTest,
    TtTestImp,
    TrTestASwRon,
    TrTestProtH,
    TrTestProtX,
    TrTestAc,
    TrTestAcNoise,
    WrDiode,
    WrTestRt,
    WrTestModeHL,
    WrCleanH,
    WrCleanX,
    WrCleanHL,
    WrCable,
    WrCablePhM,
    WrUUChannels
}

/// <summary>
/// Built-in tests of the TR side (see BuiltInTrTestHelpers).
/// </summary>
public enum BuiltInTrTestType
{
    UnknownBuiltInTest,
    BuiltInTrCalibCheck,
    BuiltInTrNullCheck,
    BuiltInTrCalib
}

/// <summary>
/// Built-in tests of the WR side (see BuiltInWrTestHelpers).
/// </summary>
public enum BuiltInWrTestType
{
    UnknownBuiltInTest,
    BuiltInWrCheckZero,
    BuiltInWrCheckURef,
    BuiltInWrCalibZero,
    BuiltInWrCalibURef
}
