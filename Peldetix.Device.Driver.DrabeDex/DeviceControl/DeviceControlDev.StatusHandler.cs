/*
 * Polls a measuring device through its command driver and turns the comma-separated replies into
 * result objects, events and counter updates. Each status handler sends one command, checks the
 * reply tag and field count, and runs the matching flag group's Scan before reading any flag. It
 * then resets or increments the TR or WR error counter, and may throw when emergency, fatal or
 * reset flags are set. Process data is fetched only after a scan has set the process-result flag.
 * Device timestamps become a base second plus a 20 ms step offset, kept in the TimeStart fields.
 * System-info blocks, chosen by number, are read or written when the async execution objects
 * request them.
 */
using System.Numerics;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.Mathematics;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.Parameters;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev.MAtosFlgs;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public partial class DeviceControlDev : IDisposable, IDeviceControl
{
    #region private STATUSHANDLER

    /// <summary>
    ///    Cyclic function for getting TRMAIN status
    /// </summary>
    private RYI_Responds StatusHandler_TR_MAIN(bool SendExceptions, bool SuppressLog)
    {
        // Sends the TR status query with a timeout argument of 80; the reply is split even when
        // the response code is not Ready, but its fields are only used in the Ready branch.
        RYI_Responds retVal = mAtosMisc.TR_Status.ExecCmd(out string Ret, 80, SuppressLog);

        string[] retparts = Ret.Split(',');
        switch (retVal.Code)
        {
            // Only a Ready reply tagged "T?s" with at least three fields resets the error counter;
            // a Ready reply with any other content counts as an error just like a timeout.
            case RYI_Responds.cRYI_Ready:
                // normal anwseer
                if (retparts[0] == "T?s" && retparts.Length >= 3)
                {
                    // Scan refreshes the TR flag objects from field 2, so TR_Emergency_pressed
                    // below reflects this reply and not the previous one.
                    AllTRFlag.Scan(_Drv!, retparts[2], SuppressLog);

                    bool iic = TR_IIC_fail.Value || TR_E2PROM_Fail.Value;

                    if (TR_Emergency_pressed.Value)
                    {
                        if (SendExceptions)
                        {
                            // The emergency exception needs three conditions: the caller asked for
                            // exceptions, the state machine is in the TR state, and the current
                            // state is not already the emergency error. Once that error is
                            // recorded, later polls do not throw again.
                            if (ActState.isState(Status.TR) && !ActState.isErrorEmergency())
                                throw new ExCept.ExcEmergenyPressed();
                        }
                    }

                    // Reached only when no exception was thrown, so a poll that throws the
                    // emergency exception leaves the error counter unchanged.
                    TRErrCnt.ResetError();
                }
                else
                {
                    TRErrCnt.IncError();
                }
                break;
            case RYI_Responds.cRYI_TimeOut:
            case RYI_Responds.cRYI_DelayTimeOut:
                TRErrCnt.IncError();
                break;
            default:
                TRErrCnt.IncError();
                // Only response codes other than Ready and the two timeouts add an error message
                // besides the counter increment.
                SendInfo(DCMessage.Error, "T?s invalid");
                break;
        }

        // Returns the raw response code, so a Ready code does not guarantee the reply was valid;
        // the counter carries that information.
        return retVal;

    }

    /// <summary>
    ///    Mess/Function for TR-Result
    /// </summary>
    private RYI_Responds StatusHandler_TR_Res(bool SuppressLog, out GotResultTR? res)
    {
        res = null;
        // While the lockout for the current sampling rate is active, no command is sent and the
        // caller gets NoResult with res left null.
        if (TRLockOut.IsLocked(ActualParameterTR.MeasureTime.SamplingRate))
        {
            return RYI_Responds.cRYI_NoResult;
        }
        // The result command text comes from the active measure-time settings, and the timeout
        // argument is 200.
        var retVal = _Drv!.ExecCmd(ActualParameterTR.MeasureTime.GetResultCmd, out string Ret, 200, SuppressLog, false);
        string[] retParts = Ret.Split(',');
        switch (retVal.Code)
        {
            case RYI_Responds.cRYI_Ready:
                // Fields 0 to 25 are read below, so at least 26 fields are required along with the
                // "TR" tag.
                if (retParts.Length >= 26 && retParts[0] == "TR")
                {
                    ParameterHandling.GetValue(retParts[1], out double t);
                    // The scan result is kept for the switch further down; scanning happens before
                    // parsing so TR_POR, TR_Fatal and TR_ProcResult match this reply.
                    var ScanFlg = AllTRFlag.Scan(_Drv, retParts[2], SuppressLog);

                    res = new();
                    // Field 1 is the device time in seconds, converted by RoundTimeTR into a base
                    // and a 20 ms step offset on the new result.
                    RoundTimeTR(res, t);
                    ParameterHandling.GetValue(retParts[3], out res.Freq);
                    ParameterHandling.GetValue(retParts[4], out res.Uset);
                    ParameterHandling.GetValue(retParts[5], out res.Urange);
                    ParameterHandling.GetValue(retParts[6], out res.Itrms);
                    ParameterHandling.GetValue(retParts[7], out double Itr1);
                    ParameterHandling.GetValue(retParts[8], out double Iti1);
                    // Itavg is the magnitude of the complex value built from fields 7 (real) and 8
                    // (imaginary); for example 3 and 4 give 5.
                    res.Itavg = Math.Sqrt(Itr1 * Itr1 + Iti1 * Iti1);
                    ParameterHandling.GetValue(retParts[9], out res.ItrmsRel);
                    ParameterHandling.GetValue(retParts[10], out res.IMax98400pk);
                    // A first character 't' in field 11 selects a ratio result; any other
                    // character selects an impedance result. Values that do not apply to the
                    // chosen mode are set to NaN.
                    if (retParts[11][0] == 't')
                    {
                        if (ActualParameterTR.TRMeasureSetup.TRMode != TRMeasureMode.RatioHiZ)
                        {
                            res.ACMode = GotResultTR.eACMode.Ratio;
                            // In normal ratio mode, fields 12/13, 14/15 and 16/17 are read as
                            // complex pairs for U2/U1, U1 and U2 in that order.
                            ParameterHandling.GetValue(retParts[12], retParts[13], out res.U2_U1);
                            res.Z1 = ComplexExtension.NaN();
                            ParameterHandling.GetValue(retParts[14], retParts[15], out res.U1);
                            ParameterHandling.GetValue(retParts[16], retParts[17], out res.U2);
                            res.I1 = ComplexExtension.NaN();
                        }
                        else
                        {
                            // RatioHiZ is wrong or too less information is transmitted
                            res.ACMode = GotResultTR.eACMode.RatioMagBal;
                            ParameterHandling.GetValue(retParts[12], retParts[13], out Complex U2_U1);
                            // In RatioHiZ the voltage pairs are taken in the opposite order: 14/15
                            // becomes U2 and 16/17 becomes U1.
                            ParameterHandling.GetValue(retParts[14], retParts[15], out res.U2);
                            ParameterHandling.GetValue(retParts[16], retParts[17], out res.U1);
                            // The ratio is rebuilt from the two voltages just read. The HiZ
                            // correction is then applied to the whole result, and it is skipped
                            // when no HiZ calibration parameter is set.
                            res.U2_U1=res.U2 /res.U1;
                            HiZCaliParameter?.CorrectValue(res);
                            res.Z1 = ComplexExtension.NaN();
                            res.I1 = ComplexExtension.NaN();
                        }
                    }
                    else
                    {
                        res.ACMode = GotResultTR.eACMode.Imp;
                        ParameterHandling.GetValue(retParts[12], retParts[13], out Complex Y1);
                        // Fields 12/13 hold the admittance, and Z1 is its reciprocal; for example
                        // an admittance of 0.5 gives Z1 = 2.
                        res.Z1 = Complex.One / Y1;
                        res.U2_U1 = ComplexExtension.NaN();
                        ParameterHandling.GetValue(retParts[14], retParts[15], out res.U1);
                        ParameterHandling.GetValue(retParts[16], retParts[17], out res.I1);
                        res.U2 = ComplexExtension.NaN();
                    }
                    ParameterHandling.GetValue(retParts[18], out res.qual12);
                    ParameterHandling.GetValue(retParts[19], out res.qual1);
                    ParameterHandling.GetValue(retParts[20], out res.qual2);
                    // Field 21 packs three gains as decimal digits using integer division: 215
                    // gives GainN 2, GainX 1 and GainIt 5.
                    int G1; ParameterHandling.GetValue(retParts[21], out G1);
                    res.GainN = G1 / 100;
                    res.GainX = G1 / 10 % 10;
                    res.GainIt = G1 % 10;
                    ParameterHandling.GetValue(retParts[22], out res.AnzPerioden);
                    ParameterHandling.GetValue(retParts[23], out res.Uearth_rms);
                    ParameterHandling.GetValue(retParts[24], out res.Uearth_dc);
                    ParameterHandling.GetValue(retParts[25], out res.Uearth_avg);

                    // ERROR and OK add no handling here. SIGN_POR checks the latched fatal flag
                    // first and the power-on reset flag second.
                    switch(ScanFlg)
                    {
                        case BoolFlagGroup.ScanResponse.ERROR:
                            break;
                        case BoolFlagGroup.ScanResponse.SIGN_POR:
                            {
                                if (TR_Fatal.ValueLatched)
                                {
                                    // The latch is cleared before throwing, so the same fatal
                                    // condition raises ExcFATAL only once.
                                    TR_Fatal.ValueLatched = false;
                                    throw new ExCept.ExcFATAL();
                                }

                                if (TR_POR.Value)
                                {
                                    // Outside initialisation a power-on reset aborts with
                                    // ExcResetMain; during initialisation it is only reported as
                                    // information.
                                    if (!ActState.isInit())
                                    {
                                        // drop connection
                                        throw new ExCept.ExcResetMain();
                                    }

                                    // only Info
                                    SendInfo(DCMessage.Info, MAtosMessage.ErrResetMain.Text);
                                }
                                bool valid = Device.Options.Valid;
                            }
                            break;
                        case BoolFlagGroup.ScanResponse.OK:
                            {
                                bool valid = Device.Options.Valid;
                            }
                            break;
                    }
                    // The counter reset and the process-data fetch run only when no exception was
                    // thrown in the switch above.
                    TRErrCnt.ResetError();

                    ProcHandlerTR();
                }
                else
                {
                    // The message includes the field count and the raw reply, which helps when the
                    // firmware sends a different layout.
                    SendInfo(DCMessage.Error, $"tr invalid. Length={retParts.Length}, value='{Ret}'");
                    TRErrCnt.IncError();
                }
                break;
            case RYI_Responds.cRYI_TimeOut:
                TRErrCnt.IncError();
                break;
            default:
                TRErrCnt.IncError();
                break;
        }
        // A fully parsed result with zero periods stays in res, but the caller still gets
        // NoResult; only a result with periods returns the driver's response code.
        if (res == null || res.AnzPerioden == 0)
            return RYI_Responds.cRYI_NoResult;
        return retVal;

    }

    private void ProcHandlerTR()
    {
        // TR_ProcResult was refreshed by the preceding scan. The "trp" query uses a timeout
        // argument of 100 and returns its fields already split.
        if (TR_ProcResult.Value)
        {
            var sock = _Drv!.ExecCmdPara("trp", out string[] v, 100);
            // Data is forwarded only when the reply ended with a terminator and its first field is
            // "RESP".
            if (sock.IfTerminator() && v[0] == "RESP")
            {
                // emit to Caller
                object[] t = new object[v.Length - 1];
                // The tag is dropped before forwarding: {"RESP","a","b"} becomes {"a","b"}, sent
                // as DataCalib.
                Array.Copy(v, 1, t, 0, t.Length);
                SendInfo(MAtosMessage.DataCalib, t);
            }

            bool end = TR_EndOfProc.Value;
        }
    }
    /// <summary>
    ///    Cyclic function for getting WRMain status / Result
    /// </summary>
    private RYI_Responds StatusHandler_WR_MAIN(bool SuppressLog, out GotResultWR? resultWR)
    {
        resultWR = null;

        // Sends the WRS status query with a timeout argument of 120.
        RYI_Responds retVal = mAtosMisc.WR_WRS.ExecCmd(out string Ret, 120, SuppressLog);
        string[] retparts = Ret.Split(',');
        switch (retVal.Code)
        {
            case RYI_Responds.cRYI_Ready:
                // normal anwseer
                if (retparts.Length >= 11 && retparts[0] == "WRS" && retparts[2].Length == 8)
                {
                    ParameterHandling.GetValue(retparts[1], out double t);
                    var ScanFlg = AllWRFlag.Scan(_Drv!, retparts[2], SuppressLog);
                    GotResultStatus ResultStatus = new GotResultStatus();
                    RoundTimeWR(ResultStatus, t);

                    GotResultStatus.Stat StatusH = ResultStatus.Status['H'];
                    GotResultStatus.Stat StatusL = ResultStatus.Status['L'];

                    // Field 3 must be three characters. Characters 0 and 1 are the DU states of H
                    // and L, and character 2 is a bit mask: bit 0 sets the H diode and bit 1 the L
                    // diode to "B", otherwise "O". For example '1' gives H "B" and L "O", and '3'
                    // gives "B" for both. Other lengths leave these fields at their defaults.
                    if (retparts[3].Length == 3)
                    {
                        StatusH.StatusDU = retparts[3].Substring(0, 1);
                        StatusL.StatusDU = retparts[3].Substring(1, 1);
                        StatusH.StatusDiode = ((retparts[3][2] & 1) > 0 ? "B" : "O");
                        StatusL.StatusDiode = ((retparts[3][2] & 2) > 0 ? "B" : "O");
                    }

                    ResultStatus.WrPsState = retparts[4];
                    // Field 5 carries the Comp states of H and L only when it is exactly two
                    // characters long.
                    if (retparts[5].Length == 2)
                    {
                        StatusH.Comp = retparts[5].Substring(0, 1);
                        StatusL.Comp = retparts[5].Substring(1, 1);
                    }

                    // Field 6 is not read; fields 7 to 10 are the output voltage and current for
                    // H, then for L.
                    ParameterHandling.GetValue(retparts[7], out StatusH.Uout);
                    ParameterHandling.GetValue(retparts[8], out StatusL.Uout);
                    ParameterHandling.GetValue(retparts[9], out StatusH.Iout);
                    ParameterHandling.GetValue(retparts[10], out StatusL.Iout);

                    ResultStatus.AtosMode = ActualParameterWR.MeasMode;

                    // The property is assigned before OnGotResult runs, so it already holds this
                    // status when the event is raised.
                    this.ResultStatus = ResultStatus;
                    OnGotResult(ResultStatus);

                    WRErrCnt.ResetError();

                    // The process result is read only after the scan above has refreshed
                    // WR_ProcResult. A null return here makes the method report NoResult, even
                    // though the status itself was valid and published.
                    resultWR = ProcHandlerWR();
                }
                else
                {
                    SendInfo(DCMessage.Error, "wrs invalid ->'" + Ret + "'");
                    WRErrCnt.IncError();
                }
                break;
            case RYI_Responds.cRYI_TimeOut:
            case RYI_Responds.cRYI_DelayTimeOut:
                WRErrCnt.IncError();
                break;
            default:
                WRErrCnt.IncError();
                break;
        }
        // The response code is passed through only when process data was actually produced.
        if (resultWR == null)
            return RYI_Responds.cRYI_NoResult;
        return retVal;
    }
    private RYI_Responds StatusHandler_WR_FAN(bool SuppressLog)
    {
        // Sends the fan query with a timeout argument of 120 and returns its raw response code.
        RYI_Responds SR = mAtosMisc.WR_FAN.ExecCmd(out string Ret, 120, SuppressLog);

        string[] retparts = Ret.Split(',');

        switch (SR.Code)
        {
            case RYI_Responds.cRYI_Ready:
                // normal anwseer
                if (retparts[0] == "WFANS" && retparts.Length >= 4)
                {
                    GotResultFan ResultFan = new GotResultFan();
                    ParameterHandling.GetValue(retparts[1], out ResultFan.TempIntBoard);
                    ParameterHandling.GetValue(retparts[2], out ResultFan.TempIntPS);
                    ParameterHandling.GetValue(retparts[3], out ResultFan.FanSpeed);
                    // The fan counts as failed when either the fan-error flag or the not-connected
                    // flag is set, as last scanned from a WRS reply.
                    ResultFan.FanFail = WR_FanError.Value | WR_FanNotConnected.Value;
                    // Power-supply temperatures below -10.0 are replaced by NaN; for example -40
                    // becomes NaN while -5 is kept.
                    if (ResultFan.TempIntPS < -10.0)
                        ResultFan.TempIntPS = double.NaN;
                    ResultFan.FanShuntStatus = retparts.Length > 4 ? retparts[4] : "!";

                    this.ResultFan = ResultFan;

                    OnGotResult(ResultFan);

                    // The fan poll shares WRErrCnt with the WRS poll, so a valid fan reply also
                    // clears errors counted by failed WRS replies.
                    WRErrCnt.ResetError();
                }
                else
                {
                    SendInfo(DCMessage.Error, "wfans invalid");
                    WRErrCnt.IncError();
                }
                break;
            case RYI_Responds.cRYI_TimeOut:
                WRErrCnt.IncError();
                break;
            default:
                WRErrCnt.IncError();
                break;
        }
        return SR;
    }
    /// <summary>
    ///     Mess/Function for WR if PROC is done 
    /// </summary>
    private GotResultWR? ProcHandlerWR()
    {
        GotResultWR? ret = null;
        if (WR_ProcResult.Value)
        {
            // Sends "wrp" with a timeout argument of 0 and logging not suppressed.
            var sock = mAtosMisc.WR_wrp.ExecCmd(out string AnserStrs, 0, false);
            string[] v = AnserStrs.Split(',');
            if (sock.IfTerminator())
            {
                // Replies containing '?' are rejected as a whole; then no result object is created
                // and nothing is forwarded.
                if (v.Length >= 1 && v[0] == "RESP" && !AnserStrs.Contains('?'))
                {
                    // emit to Caller
                    object[] t = new object[v.Length - 1];
                    Array.Copy(v, 1, t, 0, t.Length);
                    ret = new GotResultWR();
                    // Only the "Res" subtype is parsed. Any other accepted RESP reply returns an
                    // empty GotResultWR and is still forwarded as DataWR.
                    if (v[1] == "Res")
                    {
                        // A short "Res" reply reports lost communication and returns the empty
                        // result early, without forwarding DataWR.
                        if (v.Length < 21)
                        {
                            LogMessage("ProcHandlerWR() too less parameter");
                            SendInfo(DCMessage.ExcCommLost);
                            bool endOfProc = WR_EndOfProc.Value;
                            return ret;
                        }
                        else
                        {
                            ParameterHandling.GetValue(v[2], out double time);
                            ParameterHandling.GetValue(v[3], out ret.CH_1.U);
                            ParameterHandling.GetValue(v[4], out ret.CH_2.U);
                            ParameterHandling.GetValue(v[5], out ret.CH_1.I);
                            ParameterHandling.GetValue(v[6], out ret.CH_2.I);
                            ParameterHandling.GetValue(v[7], out ret.CHR_1.R);
                            ParameterHandling.GetValue(v[8], out ret.CHR_2.R);
                            ParameterHandling.GetValue(v[9], out ret.CH_1.QualU);
                            ParameterHandling.GetValue(v[10], out ret.CH_2.QualU);
                            ParameterHandling.GetValue(v[11], out ret.CH_1.QualI);
                            ParameterHandling.GetValue(v[12], out ret.CH_2.QualI);
                            ParameterHandling.GetValue(v[13], out ret.CHR_1.QualR);
                            ParameterHandling.GetValue(v[14], out ret.CHR_2.QualR);

                            RoundTimeWR(ret, time);


                            // Field 15 has one character per resistance channel telling which
                            // current it uses. '1' selects the channel 1 current and anything else
                            // the channel 2 current, so "22" makes both use CH_2.I. The voltage
                            // always comes from the resistance channel's own channel.
                            ret.CHR_1.Isrc = v[15][0];
                            ret.CHR_2.Isrc = v[15][1];

                            ret.CHR_1.I = ret.CHR_1.Isrc == '1' ? ret.CH_1.I : ret.CH_2.I;
                            ret.CHR_1.U = ret.CH_1.U;
                            ret.CHR_2.I = ret.CHR_2.Isrc == '1' ? ret.CH_1.I : ret.CH_2.I;
                            ret.CHR_2.U = ret.CH_2.U;
                            // Field 16 holds four gain characters in the order U1, U2, I1, I2.
                            ret.CH_1.GainU = v[16][0];
                            ret.CH_2.GainU = v[16][1];
                            ret.CH_1.GainI = v[16][2];
                            ret.CH_2.GainI = v[16][3];

                            // The integration block needs index 21, so it is filled only when more
                            // than 21 fields arrived. With exactly 21 fields, Integrate is not
                            // assigned here.
                            if (v.Length > 21)
                            {
                                ret.Integrate = new()
                                {
                                    PulseState = v[17]
                                };
                                ParameterHandling.GetValue(v[18], out ret.Integrate.IntUi_dt);
                                ParameterHandling.GetValue(v[19], out ret.Integrate.IntIi_dt);
                                ParameterHandling.GetValue(v[20], out ret.Integrate.I_A);
                                ParameterHandling.GetValue(v[21], out ret.Integrate.Ui_V);
                            }

                            // ResultWRact changes only for complete "Res" replies.
                            ResultWRact = ret;
                        }
                    }

                    SendInfo(MAtosMessage.DataWR, t);
                }

            }
            // Returns null when the process flag is not set, the terminator is missing or the
            // reply is rejected.
            bool end = WR_EndOfProc.Value;

        }
        return ret;
    }
    private void SendWRProcDataHeader()
    {
        // These sixteen names line up with the forwarded fields of a "Res" reply, from the subtype
        // through the gains; the optional integration fields have no names here.
        SendInfo(MAtosMessage.DataWR,"Res,time,U1,U2,I1,I2,R1,R2,QU1,QU2,QI1,QI2,QR1,QR2,Rsel,Gains");
    }
    #endregion

    #region private TimeOut Handling
    /// <summary>
    /// Only the WR base is reset; the TR base is untouched. Negative offsets are clamped to 0.
    /// </summary>
    private void InitRoundTime(int timeOffset_ms = 0)
    {
        TimeStartWR_ms = -1;
        TimeOffset_ms = Math.Max(0, timeOffset_ms);
    }
    private void RoundTimeWR(GotResult res, double time)
    {
        // Seconds are rounded to the nearest millisecond: 12.3456 s becomes 12346 ms.
        int t_ms = (int)(time * 1000 + 0.5);

        // The first sample after InitRoundTime takes the whole second below it as the base: 12346
        // ms gives 12000.
        if (TimeStartWR_ms < 0)
        {
            TimeStartWR_ms = t_ms / 1000 * 1000;
            LogMessage($"TimeSync,{DateTime.Now:hh:mm:ss.fff}, Offset = {TimeOffset_ms}ms, time={time}, TimeStart={TimeStartWR_ms / 1000.0:F2}");
        }
        // With an offset of 100 ms, 12346 gives dt = 446. Integer division truncates this to 440,
        // and the base passed on is 11.9 s, so base plus offset still marks 12.34 s.
        int dt = t_ms - TimeStartWR_ms + TimeOffset_ms;
        // A negative dt is only logged; the WR base is not moved. Truncation goes toward zero, so
        // -35 becomes -20.
        if (dt < 0)
        {
            LogMessage($"TimeSync,{DateTime.Now:hh:mm:ss.fff}, Offset = {TimeOffset_ms}ms, time={time}, TimeStart={TimeStartWR_ms / 1000.0:F2}, dt={dt}");
        }
        // add offset
        res.SetTime((TimeStartWR_ms - TimeOffset_ms) * 0.001, dt / 20 * 20);
    }
    private void RoundTimeTR(GotResult res, double time)
    {
        int t_ms = (int)(time * 1000 + 0.5);
        // A base of 0 counts as unset, so while device time stays below one second the base is
        // taken again on every call, still 0.
        if (TimeStartTR_ms <= 0)
        {
            TimeStartTR_ms = t_ms / 1000 * 1000;
            LogMessage("TimeSync");
        }
        // Without an offset, 5.437 s with base 5000 gives dt 437, which becomes 420.
        int dt = t_ms - TimeStartTR_ms;
        if (dt < 0)
        {
            // Time went backwards, so a new base is taken from this sample.
            TimeStartTR_ms = t_ms / 1000 * 1000;
            dt = t_ms - TimeStartTR_ms;
        }
        res.SetTime(TimeStartTR_ms * 0.001, dt / 20 * 20);
    }
    #endregion

    #region SEND

    private void CheckSysRead()
    {
        // A full read fetches the non-volatile blocks 97–99 right after block 0 and before blocks
        // 2–6. The error results are ignored, and FINISH is called without a status.
        if (exeReadSysInfo.isGoAndRun())
        {
            GetMAtosSysInfo(0);
            GetMAtosSysInfo(97);
            GetMAtosSysInfo(98);
            GetMAtosSysInfo(99);
            GetMAtosSysInfo(2);
            GetMAtosSysInfo(3);
            GetMAtosSysInfo(4);
            GetMAtosSysInfo(5);
            GetMAtosSysInfo(6);
            exeReadSysInfo.FINISH();
        }
        if (exeReadSysInfoSingle.isGoAndRun())
        {
            // The value passed to FINISH is GetMAtosSysInfo's return, which is true when a query
            // failed.
            bool ok = GetMAtosSysInfo(exeReadSysInfoSingle.Parameter);
            exeReadSysInfoSingle.FINISH(ok);
        }

    }

    /// <summary>
    /// !!!!!!!!!!!!!!!!only exeReadSysInfoSingle.GoAndWait!!!!!!!!!!!!!!!!
    /// </summary>
    /// <param name="n">Anzahl Iteration</param>
    /// <returns>timeout</returns>
    public bool CheckSysReadWait(int n)
    {
        // Returns true for any response other than Ok; the meaning of both arguments is defined by
        // GOandWAIT.
        var vv = exeReadSysInfoSingle.GOandWAIT(1000,n); 
        return vv != ExecAsync.eResp.Ok;
    }
    private void CheckSysWrite()
    {
        // Blocks are written in the order 0, then 2–6, then 97–99, so values are sent before the
        // save commands. Each result is ORed in, so the flag is true if any block reported an
        // error; block 0 has no case in SetMAtosSysInfo and adds nothing.
        if (exeWriteSysInfo.isGoAndRun())
        {
            bool ok = false;

            ok |= SetMAtosSysInfo(0);
            ok |= SetMAtosSysInfo(2);
            ok |= SetMAtosSysInfo(3);
            ok |= SetMAtosSysInfo(4);
            ok |= SetMAtosSysInfo(5);
            ok |= SetMAtosSysInfo(6);
            ok |= SetMAtosSysInfo(97);
            ok |= SetMAtosSysInfo(98);
            ok |= SetMAtosSysInfo(99);
            exeWriteSysInfo.FINISH(ok);
        }
        if (exeWriteSysInfoSingle.isGoAndRun())
        {
            bool ok = SetMAtosSysInfo(exeWriteSysInfoSingle.Parameter);
            exeWriteSysInfoSingle.FINISH(ok);
        }

    }

    /// <summary>
    /// Returns true on error. Only blocks 5, 97, 98 and 99 can report one; other numbers, including
    /// unknown ones, return false.
    /// </summary>
    public bool GetMAtosSysInfo(int p)
    {
        bool error = false;

        switch (p)
        {
            case 0:
            case 1:
                // Blocks 0 and 1 both read the basic equipment data through the init helper; the
                // summary is sent only when system-info logging is on.
                DeviceControl_Dev_Init.GetmAtosSysInfo0(_Drv!, Device);
                if (bLogSysInfo)
                    SendInfo(DCMessage.InfoSys, "SI1", this.Device.Equip.ToString());

                break;
            case 2:
                QueryNameRanVersSN("wgv", "gv", this.Device.FWMain);
                QueryNameRanVersSN("wgvb", "gvb", this.Device.HWMain);
                QueryNameRanVersSN("wgvx", "gvx", this.Device.HWMUX);
                QueryNameRanVersSN("tgvb", "gvb", this.Device.HWTR);
                QueryNameRanVersSN("tgvt", "gvt", this.Device.HWTrafo);
                QueryNameRanVersSN_PS("Wgvp", "gvp", this.Device.HWPS);

                mAtosMisc.WR_Info.ExecCommand();
                mAtosMisc.WR_GetPSAdjust.ExecCommand();

                // The equipment serial is copied from the main board's serial after the queries
                // above, and Correction.Refresh is raised.
                this.Device.Equip.iSN = this.Device.HWMain.iSN;
                Correction.Refresh = true;
                break;
            case 3:
                QueryCmd_Int("wnvmxtype", "wnvmxtype", out this.Device.HWMUX.Type);
                break;
            case 4:
                break;
            case 5:
                {
                    //Gain Korrektur wlesen
                    Device.Parameter.GainKorr.Clear();
                    // Both dictionaries are cleared before querying, so entries from an earlier
                    // read do not survive. A query counts as failed when its reply lacks a
                    // terminator.
                    Device.Parameter.CalibInfo.Clear();

                    error |= !QueryCmd_GainKorr("wcu1", "wcu1", "U1", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_GainKorr("wcu2", "wcu2", "U2", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_GainKorr("wcuo1", "wcuo1", "UO1", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_GainKorr("wcuo2", "wcuo2", "UO2", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_GainKorr("wci1", "wci1", "I1", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_GainKorr("wci2", "wci2", "I2", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_GainKorr("wcio1", "wcio1", "IO1", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_GainKorr("wcio2", "wcio2", "IO2", this.Device.Parameter.GainKorr).IfTerminator();
                    error |= !QueryCmd_CalibInfo("wgc", "wgc", this.Device.Parameter.CalibInfo).IfTerminator();
                    error |= !QueryCmd_CalibInfo("wgcd", "wgcd", this.Device.Parameter.CalibInfo).IfTerminator();
                    // Firmware below version 249 uses a single "wgcal" query, repeated once if
                    // "U2_PhMOfs_xy" is still missing afterwards. Newer firmware reads four
                    // separate parts.
                    if (Device.FWMain.Vers_Vvv < 249)
                    {
                        error |= !QueryCmd_CalibInfo("wgcal", "CalAll", this.Device.Parameter.CalibInfo).IfTerminator();
                        if (!Device.Parameter.CalibInfo.ContainsKey("U2_PhMOfs_xy"))
                        {
                            error |= !QueryCmd_CalibInfo("wgcal", "CalAll", this.Device.Parameter.CalibInfo).IfTerminator();
                        }
                    }
                    else
                    {
                        error |= !QueryCmd_CalibInfo("wgcal1", "CalAll", this.Device.Parameter.CalibInfo).IfTerminator();
                        error |= !QueryCmd_CalibInfo("wgcal2", "CalAll", this.Device.Parameter.CalibInfo).IfTerminator();
                        error |= !QueryCmd_CalibInfo("wgcal3", "CalAll", this.Device.Parameter.CalibInfo).IfTerminator();
                        error |= !QueryCmd_CalibInfo("wgcal4", "CalAll", this.Device.Parameter.CalibInfo).IfTerminator();
                    }

                    error |= !QueryCmd_CalibInfo("tcvf", "", this.Device.Parameter.CalibInfo).IfTerminator();
                    // If the device reported no shunt value, "Shunt" defaults to 0.
                    if (!Device.Parameter.CalibInfo.ContainsKey("Shunt"))
                        Device.Parameter.CalibInfo["Shunt"] = 0;

                    bool ValidTR = Device.Parameter.CalibInfo.ContainsKey("ValidTR");
                    // Each mux shunt entry holds "H,L" text. An exception here, such as a value
                    // with fewer than two parts, is caught and ends parsing, so later shunt values
                    // are not updated.
                    try
                    {
                        if (Device.Parameter.CalibInfo.TryGetValue("I1_Mux_01", out object? Shunts1))
                        {
                            string[] t1 = Shunts1.ToString()!.Split(',');
                            ParameterHandling.GetValue(t1[0], out Device.Parameter.MuxShunts["I1"].ShuntH);
                            ParameterHandling.GetValue(t1[1], out Device.Parameter.MuxShunts["I1"].ShuntL);
                        }
                        if (Device.Parameter.CalibInfo.TryGetValue("I2_Mux_01", out object? Shunts2))
                        {
                            string[] t1 = Shunts2.ToString()!.Split(',');
                            ParameterHandling.GetValue(t1[0], out Device.Parameter.MuxShunts["I2"].ShuntH);
                            ParameterHandling.GetValue(t1[1], out Device.Parameter.MuxShunts["I2"].ShuntL);
                        }
                    }
                    catch
                    {

                    }
                }
                break;
            case 97:
                // Block 97 loads the main and calibration non-volatile data; 98 loads the mux data
                // and 99 the TR data.
                error |= mAtosMisc.WR_ReadNonVol_Main.ExecCommand().IfFail();
                error |= mAtosMisc.WR_ReadNonVol_Calib.ExecCommand().IfFail();
                break;
            case 98:
                error |= mAtosMisc.WR_ReadNonVol_Mux.ExecCommand().IfFail();
                break;
            case 99:
                error |= mAtosMisc.TR_ReadNonVol_Main.ExecCommand().IfFail();
                break;
            case 6:
                break;
            case 50:
                break;
        }
        return error;
    }

    private RYI_Responds SetParameter(string cmdMask, params object[] Val)
    {
        // The mask is filled with string.Format: "WCM1,0,{0}" with 5 gives "WCM1,0,5". The timeout
        // argument is 50, and the command and reply are logged when system-info logging is on.
        string Command = string.Format(cmdMask, Val);

        RYI_Responds retVal = _Drv!.ExecCmd(Command, out string Ret, 50, false, false);
        if (bLogSysInfo)
            SendInfo(DCMessage.InfoSys, Command, Ret);

        return retVal;
    }

    private RYI_Responds SaveNonVol(mATOSCommand Cmd)
    {
        // The command's string form appears in the message with SUCCESS or FAILED appended.
        RYI_Responds r=Cmd.ExecCommand();
        if (r.IfOk())
            SendInfo(DCMessage.InfoSys, Cmd + ",SUCCESS");
        else
            SendInfo(DCMessage.InfoSys, Cmd + ",FAILED!!");
        return r;
    }
    /// <summary>
    /// Returns true on error and then also sends one summary message. Block numbers without a case
    /// send nothing.
    /// </summary>
    public bool SetMAtosSysInfo(int p)
    {
        bool error = false;

        switch (p)
        {
            case 2:
                error |= SetParameter("WNVMSN,{0}", Device.Equip.iSN).IsNotOk();
                error |= SetParameter("WNVMVERS,{0}", Device.HWMain.StrVers).IsNotOk();
                error |= SetParameter("TNVMVERS,{0}", Device.HWMain.StrVers).IsNotOk();
                error |= SetParameter("WNVPSVERS,{0}", Device.HWPS.StrVers).IsNotOk();
                error |= SetParameter("WNVPSSN,{0}", Device.HWPS.iSN).IsNotOk();
                error |= SetParameter("WNVOPT,{0}", Device.Options.ConvertToInteger).IsNotOk();
                error |= SetParameter("WNVMTYPE,{0}", (int)Device.Equip.mAtosType.Code).IsNotOk();
                break;
            case 3:
                // The mux version and type are written only when a version above 0.0 is set, but
                // the four shunt values are always written.
                if (Device.HWMUX.Vers > new Version(0, 0))
                {
                    error |= SetParameter("WNVMXVERS,{0}", Device.HWMUX.StrVers).IsNotOk();
                    error |= SetParameter("WNVMXTYPE,{0}", Device.HWMUX.Type).IsNotOk();
                }

                error |= SetParameter("WCM1,0,{0}", Device.Parameter.MuxShunts["I1"].ShuntH).IfFail();
                error |= SetParameter("WCM1,1,{0}", Device.Parameter.MuxShunts["I1"].ShuntL).IfFail();

                error |= SetParameter("WCM2,0,{0}", Device.Parameter.MuxShunts["I2"].ShuntH).IfFail();
                error |= SetParameter("WCM2,1,{0}", Device.Parameter.MuxShunts["I2"].ShuntL).IfFail();
                break;
            case 4:
                break;
            case 5:
                bool calTab = false;
                // Only entries marked as changed are sent, five coefficients each. For example,
                // key "U1" produces "WCU1,0,…" through "WCU1,4,…".
                foreach (var s in Device.Parameter.GainKorr)
                {
                    if (s.Value.ValuesChanged)
                    {
                        error |= SetParameter("WC{0},0,{1}", s.Key, s.Value.UIcorr).IsNotOk();
                        error |= SetParameter("WC{0},1,{1}", s.Key, s.Value.Corr1).IsNotOk();
                        error |= SetParameter("WC{0},2,{1}", s.Key, s.Value.Corr2).IsNotOk();
                        error |= SetParameter("WC{0},3,{1}", s.Key, s.Value.Corr3).IsNotOk();
                        error |= SetParameter("WC{0},4,{1}", s.Key, s.Value.Corr4).IsNotOk();
                        calTab =true;
                    }
                }
                // A user-set shunt value is sent once and then removed.
                if(Device.Parameter.CalibInfo.ContainsKey("Shunt!"))
                {
                    error |= SetParameter("GCALS,{0}", Device.Parameter.CalibInfo["Shunt!"]).IsNotOk();
                    Device.Parameter.CalibInfo.Remove("Shunt!");
                    calTab = true;
                }
                // The calibration date is set to now when any gain entry or shunt value was sent
                // in this call.
                if (calTab)
                {
                    Device.CalibDate = DateTime.Now;
                }

                // A "Date" or "DueDate" value containing '!' is sent with its first character
                // removed. Unlike "Shunt!", these entries are not removed afterwards, and both
                // keys must be present or the indexer throws.
                if (Device.Parameter.CalibInfo["Date"].ToString()!.Contains('!'))
                {
                    error |= SetParameter("WCG,0," + Device.Parameter.CalibInfo["Date"].ToString()!.Substring(1)).IsNotOk();
                }
                if (Device.Parameter.CalibInfo["DueDate"].ToString()!.Contains('!'))
                {
                    error |= SetParameter("WCG,1," + Device.Parameter.CalibInfo["DueDate"].ToString()!.Substring(1)).IsNotOk();
                }
                break;
            case 97:
                // Blocks 97–99 send the stored save commands and report each outcome through
                // SaveNonVol.
                error = SaveNonVol(mAtosMisc.WR_SaveNonVol_Main).IsNotOk();
                error |= SaveNonVol(mAtosMisc.WR_SaveNonVol_Calib).IsNotOk();
                break;
            case 98:
                error = SaveNonVol(mAtosMisc.WR_SaveNonVol_Mux).IsNotOk();
                break;
            case 99:
                error = SaveNonVol(mAtosMisc.TR_SaveNonVol_Main).IsNotOk();
                break;
            case 6:
                break;
        }
        if (error)
        {
            SendInfo(DCMessage.InfoSys, "mATOS SysInfo failed");
        }
        return error;
    }
    #endregion


}
