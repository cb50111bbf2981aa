/*
 * Runs RYI_SerialDriver over a pseudo-terminal at 500000 baud and even parity, building a fresh
 * terminal and driver for each test and closing the driver before the terminal in Dispose.
 * _answers maps an exact command text to the raw reply, and a command not in it gets no reply at
 * all. The tests cover reply-to-code mapping, timeout and resync, and BoolFlagGroup scanning a
 * status string and sending reset commands.
 */
using System.IO.Ports;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Xunit;

namespace Peldetix.Device.Driver.Lib.Tests;

/// <summary>
/// The request/answer link and the status flags, with the instrument played on a pseudo-terminal.
/// </summary>
public class SerialDriverTests : IDisposable
{
    private readonly PseudoTerminal _pty;
    private readonly RYI_SerialDriver _drv;
    private readonly Dictionary<string, string?> _answers = new();

    public SerialDriverTests()
    {
        _pty = new PseudoTerminal(cmd => _answers.TryGetValue(cmd, out var a) ? a : null);
        var port = new SerialPortAsync(_pty.SlaveName);
        port.Settings(500000, Parity.Even);
        _drv = new RYI_SerialDriver(port, 100);
        _drv.Open();
    }

    public void Dispose()
    {
        _drv.Close();
        _pty.Dispose();
    }

    [Fact]
    public void Answer_lines_become_response_codes()
    {
        // A text line ending in '\r' yields cRYI_Ready, with the text minus the '\r' as the
        // answer.
        _answers["wgid"] = "gid,mATOS,80072,2.70,1234,1,16384\r";
        _answers["MPSH 3"] = "\x01\r";
        _answers["MPSHL,-1"] = "\x07\r";
        // wSync1 is answered so that the resync after the timeout below can complete.
        _answers["wSync1"] = "a\x0B";

        var rsp = _drv.ExecCmd("wgid", out var answer);
        Assert.Equal(RYI_Responds.cRYI_Ready, rsp.Code);
        Assert.True(rsp.IfTerminator());
        Assert.Equal("gid,mATOS,80072,2.70,1234,1,16384", answer);

        // ExecCmdPara splits the same answer at commas: 7 fields, with "mATOS" at index 1.
        rsp = _drv.ExecCmdPara("wgid", out var fields);
        Assert.Equal(7, fields.Length);
        Assert.Equal("mATOS", fields[1]);

        rsp = _drv.ExecCmd("MPSH 3", out answer);
        Assert.True(rsp.IfOk());
        Assert.False(rsp.IsNotOk());
        Assert.Equal(string.Empty, answer);

        rsp = _drv.ExecCmd("MPSHL,-1", out _);
        Assert.Equal(RYI_Responds.RYI_NotAllowed, rsp.Code);
        Assert.True(rsp.IsNotOk());

        // no answer: timeout, then the link is resynchronised with wSync1
        rsp = _drv.ExecCmd("wnone", out answer, 100);
        Assert.Equal(RYI_Responds.cRYI_TimeOut, rsp.Code);
        Assert.Contains("Timeout", answer);
        Assert.Contains("wSync1", _pty.Commands);

        // the next command is answered normally again
        Assert.True(_drv.ExecCmd("MPSH 3", out _).IfOk());
    }

    /// <summary>
    /// Going by the test's comments, the second and third BoolFlag arguments are register and bit.
    /// Group 0 covers 8 registers under "WXIR", and trPor sits in group 1. Error1 flags are reset
    /// by the device, while the Error2 and Info flags here are not.
    /// </summary>
    private static (BoolFlagGroup grp, BoolFlag por, BoolFlag unsafeFlag, BoolFlag acOk, BoolFlag ready, BoolFlag trPor) Flags(Action<string> resetFail)
    {
        var por = new BoolFlag(0, 0, 1, "MAIN HWReset", BoolFlag.ErrorClass.Error1);
        var unsafeFlag = new BoolFlag(0, 3, 5, "Unsafe", BoolFlag.ErrorClass.Error2);
        var acOk = new BoolFlag(0, 5, 5, "PS AC Ok", BoolFlag.ErrorClass.Info);
        var ready = new BoolFlag(0, 5, 4, "PS Ready", BoolFlag.ErrorClass.Info);
        var trPor = new BoolFlag(1, 0, 1, "TR HWReset", BoolFlag.ErrorClass.Error1);
        var all = new List<BoolFlag> { por, unsafeFlag, acOk, ready, trPor };
        return (new BoolFlagGroup(all, 0, 8, "WXIR", null, resetFail), por, unsafeFlag, acOk, ready, trPor);
    }

    [Fact]
    public void Status_flag_string_sets_flags_and_resets_error_flags()
    {
        string? failed = null;
        var (grp, por, unsafeFlag, acOk, ready, trPor) = Flags(c => failed = c);
        // The reset command the group sends for the power-on flag, answered as accepted.
        _answers["WXIR,B@@@@@@@"] = "\x01\r";

        // idle: AC ok and ready ('p' = 0x40 | bits 4,5 in register 5)
        Assert.Equal(BoolFlagGroup.ScanResponse.OK, grp.Scan(_drv, "@@@@@p@@", false));
        Assert.True(acOk.Value);
        Assert.True(ready.Value);
        Assert.False(por.Value);
        Assert.Empty(_pty.Commands);

        // a warning flag alone needs no reset
        Assert.Equal(BoolFlagGroup.ScanResponse.OK, grp.Scan(_drv, "@@@`@p@@", false));
        Assert.True(unsafeFlag.Value);
        Assert.Empty(_pty.Commands);

        // power-on reset (register 0 bit 1): the device is told to reset exactly that flag
        Assert.Equal(BoolFlagGroup.ScanResponse.SIGN_POR, grp.Scan(_drv, "B@@@@P@@", false));
        Assert.True(por.Value);
        Assert.True(por.ValueLatched);
        Assert.False(acOk.Value);
        Assert.Equal(new[] { "WXIR,B@@@@@@@" }, _pty.Commands);
        Assert.Null(failed);
        Assert.False(trPor.Value); // flags of another group are not read
    }

    [Fact]
    public void Status_flag_string_errors()
    {
        string? failed = null;
        var (grp, por, _, acOk, _, _) = Flags(c => failed = c);

        // a char outside 0x40..0x7F: the string is rejected and no flag changes
        Assert.Equal(BoolFlagGroup.ScanResponse.OK, grp.Scan(_drv, "@@@@@p@@", false));
        Assert.Equal(BoolFlagGroup.ScanResponse.ERROR, grp.Scan(_drv, "B@@@@\u0090@@", false));
        Assert.True(acOk.Value);
        Assert.False(por.Value);

        // reset refused by the device
        _answers["WXIR,B@@@@@@@"] = "\x02\r";
        Assert.Equal(BoolFlagGroup.ScanResponse.SIGN_POR, grp.Scan(_drv, "B@@@@@@@", false));
        Assert.Equal("WXIR", failed);
    }
}
