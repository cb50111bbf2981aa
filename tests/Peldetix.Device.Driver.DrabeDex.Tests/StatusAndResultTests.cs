using System.Numerics;
using System.Reflection;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Xunit;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// The status and result polls the device thread runs (wrs, wrp, tr), called on the driver
/// instance with the instrument on the other end of its port.
/// </summary>
[Collection("DeviceControlDev")]
public class StatusAndResultTests
{
    private readonly Instrument _instrument;
    private readonly FakeInstrumentPort _port;
    private readonly DeviceControlDev _dc;

    public StatusAndResultTests(DriverFixture driver)
    {
        _instrument = driver.Instrument;
        _port = driver.Port;
        _dc = driver.Dc;
    }

    private T Poll<T>(string handler, out RYI_Responds answer) where T : class
    {
        var args = new object?[] { true, null };
        answer = (RYI_Responds)typeof(DeviceControlDev)
            .GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(_dc, args)!;
        return (T)args[1]!;
    }

    // The driver asks for a TR result at most once a sampling period (TRLockOut), and the other
    // TR test on this shared driver may have asked within it: wait one period on its clock first.
    private GotResultTR? PollTr(out RYI_Responds answer)
    {
        var start = Environment.TickCount64;
        while (Environment.TickCount64 - start < _dc.ActualParameterTR.MeasureTime.SamplingRate) Thread.Sleep(1);
        return Poll<GotResultTR?>("StatusHandler_TR_Res", out answer);
    }

    [Fact]
    public void WrsStatusLine_SetsTheFlagsOfItsCharacters()
    {
        // Register 3 carries Emergency in bit 2 ('D' = 0x40 | 0x04); register 5 AC ok and ready.
        _instrument.WrsFlags = "@@@D@p@@";
        Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _);

        Assert.True(MAtosFlgs.WR_Emergency.Value);
        Assert.True(MAtosFlgs.WR_PS_ACOk.Value);
        Assert.True(MAtosFlgs.WR_PS_Ready.Value);
        Assert.False(MAtosFlgs.WR_ProcResult.Value);
        var status = _dc.ResultStatus;
        Assert.Equal(12.0f, status.Status['H'].Uout);
        Assert.Equal("Rd", status.WrPsState);

        _instrument.WrsFlags = "@@@@@p@@";
        Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _);
        Assert.False(MAtosFlgs.WR_Emergency.Value);
    }

    [Fact]
    public void WrsWithFailureFlag_SendsTheResetCommandWithThatFlag()
    {
        // IIC fail (register 0 bit 5, '`' = 0x40 | 0x20) is reset-class: the driver answers with
        // WXIR and the flag string of the flags to clear.
        _instrument.WrsFlags = "`@@@@p@@";
        Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _);

        Assert.Contains("WXIR,`@@@@@@@", _port.Commands);
        _instrument.WrsFlags = "@@@@@p@@";
        Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _);
    }

    [Fact]
    public void WrsWithPowerOnReset_OutsideInit_DropsTheConnection()
    {
        // POR (register 0 bit 1) after Init means the instrument restarted under the driver.
        _instrument.WrsFlags = "B@@@@p@@";
        var ex = Assert.Throws<TargetInvocationException>(() => Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _));
        Assert.IsType<ExCept.ExcResetMain>(ex.InnerException);

        _instrument.WrsFlags = "@@@@@p@@";
        Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _);
        Assert.False(MAtosFlgs.WR_POR.Value);
    }

    [Fact]
    public void WrResultLine_IsParsedIntoVoltageCurrentAndResistance()
    {
        // ProcResult (register 1 bit 4) makes the driver fetch the result with wrp.
        _instrument.WrsFlags = "@P@@@p@@";
        _instrument.Wrp = "RESP,Res,12.5,1.000,2.000,0.500,0.250,2.000,8.000,0.1,0.1,0.1,0.1,0.2,0.2,12,0123,A,1.5,2.5,3.0,4.0";

        var result = Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _);

        Assert.NotNull(result);
        Assert.Equal(1.0, result!.CH_1.U);
        Assert.Equal(2.0, result.CH_2.U);
        Assert.Equal(0.5, result.CH_1.I);
        Assert.Equal(2.0, result.CHR_1.R);
        Assert.Equal(8.0, result.CHR_2.R);
        // Rsel "12": R1 on current 1, R2 on current 2.
        Assert.Equal(0.5, result.CHR_1.I);
        Assert.Equal(0.25, result.CHR_2.I);
        Assert.Equal('0', result.CH_1.GainU);
        Assert.Equal('3', result.CH_2.GainI);
        Assert.Equal(1.5, result.Integrate.IntUi_dt);
    }

    [Theory]
    // A '?' anywhere rejects the whole line.
    [InlineData("RESP,Res,12.5,1.000,?,0.500,0.250,2.000,8.000,0.1,0.1,0.1,0.1,0.2,0.2,12,0123")]
    // Fewer than 21 fields: no values.
    [InlineData("RESP,Res,12.5,1.000,2.000,0.500,0.250,2.000,8.000")]
    public void InvalidWrResultLine_GivesNoResistance(string line)
    {
        _instrument.WrsFlags = "@P@@@p@@";
        _instrument.Wrp = line;

        var result = Poll<GotResultWR?>("StatusHandler_WR_MAIN", out _);

        Assert.True(result == null || result.CHR_1.R == 0);
    }

    [Fact]
    public void TrResultLine_IsParsedIntoRatioAndAngle()
    {
        _dc.ActualParameterTR.MeasureTime = new TRMeasureCont("Cont", 1000, 1000, TRTPFilter.TP_No, SamplingRate: 10);
        _dc.ActualParameterTR.TRMeasureSetup = TRMeasureSetup.TR_H_hl;
        // U2/U1 = 0.1 at +30°: turns ratio 1/cos-part, angle 30°; 50 periods.
        var u = Complex.FromPolarCoordinates(0.1, Math.PI / 6);
        _instrument.TrLine = string.Join(',', "TR", "1.0", "@@@@@@", "50.0", "10.0", "10.0", "0.01", "0.01", "0.0", "1.0", "0.02",
            "t", u.Real.ToString("R"), u.Imaginary.ToString("R"), "10.0", "0.0", u.Real * 10, u.Imaginary * 10,
            "0.1", "0.1", "0.1", "352", "50", "0.0", "0.0", "0.0");

        var result = PollTr(out var answer);

        Assert.Equal(RYI_Responds.cRYI_Ready, answer.Code);
        Assert.Equal(GotResultTR.eACMode.Ratio, result!.ACMode);
        Assert.Equal(30.0, result.Angle_deg, 6);
        Assert.Equal(1.0 / u.Real, result.Turnsratio, 6);
        Assert.Equal(10.0, result.U1.Magnitude, 6);
        Assert.Equal(3, result.GainN);
        Assert.Equal(5, result.GainX);
        Assert.Equal(2, result.GainIt);
    }

    [Fact]
    public void TrResultLineWithoutRatioMark_IsAnImpedance()
    {
        _dc.ActualParameterTR.MeasureTime = new TRMeasureCont("Cont", 1000, 1000, TRTPFilter.TP_No, SamplingRate: 10);
        _dc.ActualParameterTR.TRMeasureSetup = TRMeasureSetup.Imp_H;
        // Admittance 0.5 S: impedance 2 Ohm.
        _instrument.TrLine = string.Join(',', "TR", "1.0", "@@@@@@", "50.0", "10.0", "10.0", "0.01", "0.01", "0.0", "1.0", "0.02",
            "y", "0.5", "0.0", "10.0", "0.0", "5.0", "0.0", "0.1", "0.1", "0.1", "111", "50", "0.0", "0.0", "0.0");

        var result = PollTr(out _);

        Assert.Equal(GotResultTR.eACMode.Imp, result!.ACMode);
        Assert.Equal(2.0, result.Z1.Real, 6);
        Assert.True(double.IsNaN(result.U2_U1.Real));
    }
}
