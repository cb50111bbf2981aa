/*
 * Drives the test set by queueing commands on QueCmd. It also holds the checks and
 * voltage-selection steps used while those commands run. The public Start methods check the device
 * state, then queue a fixed sequence: master mode, Start, clearing, optional voltage detection,
 * the measurements, then Finish. OnMeasureStarted is raised only once that sequence is queued.
 * While results arrive, the Validate and Check methods set implausible values to NaN. They share
 * SendNextWarning_ms with ReCheckTime, so repeated connection warnings go out at most once per
 * five seconds of result time. The auto-voltage methods take one quick probe reading and write the
 * chosen voltage back into the shared TrafoTR parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Numerics;
using System.Reactive.Linq;
using System.Threading;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public partial class DeviceControlDev : IDisposable, IDeviceControl
{
    #region Singelton

    public static DeviceControlDev GetInstance()
    {
        // The instance is created on the first call, and later calls return that same instance
        // until ClearInstance drops it.
        return _this ??= new DeviceControlDev();
    }

    /// <summary>
    /// If a handler thread exists, TaskStop is set before the reference is dropped. The next
    /// GetInstance then builds a fresh instance.
    /// </summary>
    public static void ClearInstance()
    {
        if (_this._task != null)
        {
            _this.TaskStop = true;
        }

        _this = null;
    }

    #endregion Singelton

    #region Construction

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
    }

    #endregion Construction
    #region Hilfsfunctionen

    private void CheckTRConnection(CheckConnectionTypeTR chk, GotResultTR res, string Terminal)
    {
        // Reset sets the warning threshold to 500 ms of result time, so throttled warnings stay
        // quiet until then. CheckHX warns at once. TrMeasure warns only through the ReCheckTime
        // throttle.
        switch (chk)
        {
            case CheckConnectionTypeTR.Reset:
                SendNextWarning_ms = 500;
                break;

            case CheckConnectionTypeTR.CheckHX:
                CheckTRHeaderConnection();
                break;

            case CheckConnectionTypeTR.TrMeasure:
                ReCheckTime(res, CheckTRHeaderConnection);
                break;
        }

        void CheckTRHeaderConnection()
        {
            SendInfo(MAtosMessage.WarnCheckConnection, Terminal);
        }
    }

    /// <summary>
    /// Picks the H side when Isrc is '1' and the L side for any other value. It returns true when
    /// that power stage reports output (Uout above 0.4 or Iout above 0.01) but the channel got less
    /// than half the test current or half of Umax. Example: ItestH 1.0 A, measured 0.3 A, so Iquot
    /// is 0.3; with Uout 5 the result is true.
    /// </summary>
    private bool CheckChannel(GotResultWR.ChR ch)
    {
        WRPSUtest Utest = ch.Isrc == '1' ? ActualParameterWR.UtestH : ActualParameterWR.UtestL;
        double Ix = (ch.Isrc == '1') ? ActualParameterWR.ItestH.Itest : ActualParameterWR.ItestL.Itest;
        var PS = ch.Isrc == '1' ? ResultStatus.Status['H'] : ResultStatus.Status['L'];
        double Iquot = (ch.I / Ix);
        double Uquot = ch.U / Utest.Umax;
        return ((PS.Uout > 0.4) || (PS.Iout > 0.01)) && ((Iquot < 0.5) || (Uquot < 0.5));
    }

    private void ValidateWRValues(GotResultWR wRRes)
    {
        // Only channels flagged as valid in the measuring mode are checked. A channel that fails
        // CheckChannel keeps its U and I, and only its R becomes NaN.
        if (ActualParameterWR.MeasMode.WR_R1valid)
        {
            if (CheckChannel(wRRes.CHR_1))
            {
                wRRes.CHR_1.R = double.NaN;
            }
        }

        if (ActualParameterWR.MeasMode.WR_R2valid)
        {
            if (CheckChannel(wRRes.CHR_2))
            {
                wRRes.CHR_2.R = double.NaN;
            }
        }
    }

    private void CheckWRConnection(CheckConnectionTypeWR chk, int Cnt, GotResultWR res, WrMeasState state)
    {
        // Reset allows the next warning after 3000 ms and clears isPSL_HXworking, so the extra 5 s
        // delay is applied once again in the next run.
        switch (chk)
        {
            case CheckConnectionTypeWR.Reset:
                SendNextWarning_ms = 3000;
                isPSL_HXworking = false;
                break;

            default:
                if (res == null)
                {
                    break;
                }

                // The first four counts are skipped, and without a result nothing is checked.
                if (Cnt < 4)
                {
                    break;
                }

                if (!string.IsNullOrEmpty(ActualParameterWR.MeasMode.ConnectionTest))
                {
                    // Each '|'-separated entry names a supply (I1 or I2), the voltages to sum (U1,
                    // U2) and the resistances to invalidate (R1, R2). Entries are tried in order,
                    // and the first one that fails invalidates its resistances, warns and ends the
                    // method.
                    string[] tmp = ActualParameterWR.MeasMode.ConnectionTest.Split('|');
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        double Par = 0;
                        double Value = 0;
                        string test = tmp[i];
                        if (tmp.Length > 1)
                        {
                            // With more than one entry, checking only runs while the supply is
                            // stabilising or measuring. On the first such pass the warning
                            // threshold moves 5 s past the current result time.
                            if ((state != WrMeasState.Wait_PS2_stable) && (state != WrMeasState.measure))
                            {
                                break;
                            }

                            if (!isPSL_HXworking)
                            {
                                SendNextWarning_ms = res.RelTime_ms + 5000;
                                isPSL_HXworking = true;
                            }
                        }

                        if (test.Contains("I1"))
                        {
                            // Current already flowing from the H stage counts as a closed circuit,
                            // so this entry is passed.
                            if (ResultStatus.Status['H'].Iout > 0.01)
                            {
                                continue;
                            }

                            Par = ResultStatus.Status['H'].Uout;
                            // While the WR_PS_A flag is false, no verdict is possible yet, so the
                            // warning is pushed 1 s further and the entry is skipped.
                            if (!MAtosFlgs.WR_PS_A.Value)
                            {
                                SendNextWarning_ms = res.RelTime_ms + 1000;
                                continue;
                            }
                        }
                        else if (test.Contains("I2"))
                        {
                            // Same test for the L stage. Here a false WR_PS_C pushes the warning 5
                            // s further.
                            if (ResultStatus.Status['L'].Iout > 0.01)
                            {
                                continue;
                            }

                            Par = ResultStatus.Status['L'].Uout;
                            if (!MAtosFlgs.WR_PS_C.Value)
                            {
                                SendNextWarning_ms = res.RelTime_ms + 5000;
                                continue;
                            }
                        }

                        if (test.Contains("U1"))
                        {
                            Value += res.CHR_1.U;
                        }

                        if (test.Contains("U2"))
                        {
                            Value += res.CHR_2.U;
                        }

                        // Passes when the summed channel voltage exceeds a fifth of the supply
                        // output. Example: Uout 10 V with U1 plus U2 at 1.5 V gives 0.15, so the R
                        // values named in the entry become NaN and a throttled warning is sent.
                        if (Math.Abs(Value / Par) > 0.2)
                        {
                            continue;
                        }

                        if (test.Contains("R1"))
                        {
                            res.CHR_1.R = double.NaN;
                        }

                        if (test.Contains("R2"))
                        {
                            res.CHR_2.R = double.NaN;
                        }

                        ReCheckTime(res, () => SendInfo(MAtosMessage.WarnCheckConnection, ""));
                        return;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Exactly three currents are required. Callers add three distinct keys, and Dictionary.Add
    /// throws on a repeated key.
    /// </summary>
    private CurrentPattern Check_CurrentPattern(Dictionary<string, double> Imp)
    {
        if (Imp.Count != 3)
        {
            throw new ArgumentException("Count muss 3 sein");
        }

        double TestV = 0;
        foreach (var test in Imp)
        {
            TestV += test.Value;
        }

        // Example: 10, 4 and 10 mA average 8, and only one value is below it, so the result is
        // HLH. For 4, 10 and 4 the average is 6 and two values are below, so the result is LHL.
        // Three equal values give HLH, because none is below the average.
        TestV /= Imp.Count;
        int LowerC = 0;
        foreach (var test in Imp)
        {
            if (test.Value < TestV)
            {
                LowerC++;
            }
        }

        if (LowerC < 2)
        {
            SendInfo(MAtosMessage.DataTrafoDetect, "Debug", "CurrentPattern: HLH", ListToString(Imp) + " mA");
            return CurrentPattern.HLH;
        }
        else
        {
            SendInfo(MAtosMessage.DataTrafoDetect, "Debug", "CurrentPattern: LHL", ListToString(Imp) + " mA");
            return CurrentPattern.LHL;
        }
    }

    private void MeasureImp(string side, Dictionary<string, double> lst, string Rel, string Bez)
    {
        // When Stop is set nothing is added, so the caller's dictionary ends with fewer than three
        // entries and Check_CurrentPattern throws.
        if (Stop)
        {
            return;
        }

        GotResultTR messung;
        switch (side)
        {
            // H side: Rel is passed as the first terminal and "X" as the second, with a 10
            // V-protected test voltage built from 8. The L side swaps the two terminals and uses
            // 2.
            case "H":
                messung = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, new TRTestVoltage_10VProtect(8), Rel, "X");
                break;

            case "X":
            case "L":
                messung = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, new TRTestVoltage_10VProtect(2), "X", Rel);
                break;

            default:
                throw new ArgumentException();
        }

        // The magnitude of the complex current I1 is stored under the key Bez.
        lst?.Add(Bez, messung.I1.Magnitude);
    }

    /// <summary>
    /// Measures each H phase against H0 and expects the HLH pattern.
    /// </summary>
    public bool MessenTR_Check_CurrentDistrubtion_Yn()
    {
        var lst = new Dictionary<string, double>();
        MeasureImp("H", lst, "H1-H0", "I10");
        MeasureImp("H", lst, "H2-H0", "I20");
        MeasureImp("H", lst, "H3-H0", "I30");
        return Check_CurrentPattern(lst) == CurrentPattern.HLH;
    }

    /// <summary>
    /// Measures H phase to phase in ring order and expects the LHL pattern.
    /// </summary>
    public bool MessenTR_Check_CurrentDistrubtion_Y()
    {
        var lst = new Dictionary<string, double>();
        MeasureImp("H", lst, "H1-H2", "I12");
        MeasureImp("H", lst, "H2-H3", "I23");
        MeasureImp("H", lst, "H3-H1", "I31");
        return Check_CurrentPattern(lst) == CurrentPattern.LHL;
    }

    /// <summary>
    /// Counterpart for the X side measured against X0, expecting HLH.
    /// </summary>
    public bool MessenTR_Check_CurrentDistrubtion_yn()
    {
        var lst = new Dictionary<string, double>();
        MeasureImp("X", lst, "X1-X0", "I10");
        MeasureImp("X", lst, "X2-X0", "I20");
        MeasureImp("X", lst, "X3-X0", "I30");

        return Check_CurrentPattern(lst) == CurrentPattern.HLH;
    }

    /// <summary>
    /// Counterpart for the X side measured phase to phase, expecting LHL.
    /// </summary>
    public bool MessenTR_Check_CurrentDistrubtion_y()
    {
        var lst = new Dictionary<string, double>();
        MeasureImp("X", lst, "X1-X2", "I12");
        MeasureImp("X", lst, "X2-X3", "I23");
        MeasureImp("X", lst, "X3-X1", "I31");

        return Check_CurrentPattern(lst) == CurrentPattern.LHL;
    }

    #endregion Hilfsfunctionen
    #region Ausführung

    /// <summary>
    /// Throttles warnings by result time. The action runs only after the stored threshold has
    /// passed, and then the next one is allowed 5000 ms later. Example: a warning at 12000 ms
    /// blocks further ones until 17000 ms.
    /// </summary>
    private void ReCheckTime(GotResult res, Action act)
    {
        if (res.RelTime_ms > SendNextWarning_ms)
        {
            SendNextWarning_ms = res.RelTime_ms + 5000;
            act();
        }
    }

    /// <summary>
    /// Startet den Measure Thread.
    /// </summary>
    private void InitializeMeasurementThread()
    {
        // TaskStop is cleared before the thread starts, because ClearInstance leaves it set when
        // an instance is dropped.
        TaskStop = false;
        _task = new Thread(ThreadDeviceHandler) { Name = "DeviceHandler" };
        _task.Start();
    }

    private void TaskPriority(bool high)
    {
        ThreadPriority Prior = high ? ThreadPriority.AboveNormal : ThreadPriority.Normal;
        // The priority is written only when it changes.
        if (_task.Priority != Prior)
        {
            _task.Priority = Prior;
        }
    }

    private bool CheckCalibrationValid()
    {
        return !MAtosFlgs.TR_Uncalib.Value;
    }

    private void ValidateTRValues(GotResultTR TRRes)
    {
        // The ratio is discarded when U1 reaches less than half the set voltage, unless the H
        // input is in high-impedance mode. A missing setup or mode counts as not high-impedance.
        // Example: Uset 10 V with |U1| 4 V gives 0.4, so U2_U1 becomes NaN in both parts.
        if ((TRRes != null) && ((ActualParameterTR.TRMeasureSetup?.TRMode == null) || !ActualParameterTR.TRMeasureSetup.TRMode.isHighImpHinput) && (Math.Abs(TRRes.U1.Magnitude / TRRes.Uset) < 0.5))
        {
            TRRes.U2_U1 = new Complex(double.NaN, double.NaN);
        }
    }

    #endregion Ausführung

    public bool StartTRTestParameter(TRTestParameter[] N)
    {
        // Nothing is queued unless some part of the device is ready, and the caller then gets
        // false.
        if (!ActState.isAnyReady())
        {
            return false;
        }

        Stop = false;

        // Queue order: master mode, Start, message set, then for each parameter an optional
        // automatic normal/inverse step before it, then the last-message marker and Finish.
        QueCmd.NewCmd(MATOSCommands.eCommands.MasterModeTR);
        QueCmd.NewCmd(MATOSCommands.eCommands.Start);
        QueCmd.NewCmd(MATOSCommands.eCommands.NewMessageSet);
        foreach (TRTestParameter calpara in N)
        {
            if (calpara.NorInvAuto.GetValueOrDefault(false))
            {
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_NorInv_Auto);
            }

            QueCmd.NewCmd(MATOSCommands.eCommands.TR_TestParameter, calpara);
        }

        QueCmd.NewCmd(MATOSCommands.eCommands.NewMessageLast);
        QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
        return true;
    }

    /// <summary>
    /// Single-parameter variant: it has no Start or Finish, passes N.Test with the last-message
    /// marker, and returns without any message when the device is not ready.
    /// </summary>
    public void StartTRTestParameter(TRTestParameter N)
    {
        if (!ActState.isAnyReady())
        {
            return;
        }

        Stop = false;

        QueCmd.NewCmd(MATOSCommands.eCommands.MasterModeTR);
        QueCmd.NewCmd(MATOSCommands.eCommands.NewMessageSet);

        if (N.NorInvAuto.GetValueOrDefault(false))
        {
            QueCmd.NewCmd(MATOSCommands.eCommands.TR_NorInv_Auto);
        }

        QueCmd.NewCmd(MATOSCommands.eCommands.TR_TestParameter, N);
        QueCmd.NewCmd(MATOSCommands.eCommands.NewMessageLast, N.Test);
    }

    public void StartTRTestRelais(params object[] N)
    {
        if (!ActState.isAnyReady())
        {
            SendInfo(MAtosMessage.ExcmAtosNotReady);
            return;
        }

        MasterModeTR();
        // Collections are flattened one level, so each element becomes its own relay command,
        // while any other argument is queued as it is.
        foreach (object item in N)
        {
            if (item is ICollection it)
            {
                foreach (object itt in it)
                {
                    QueCmd.NewCmd(MATOSCommands.eCommands.TR_TestRelais, itt);
                }
            }
            else
            {
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_TestRelais, item);
            }
        }
    }

    public bool StartTRMeasure(eTRMeasureMode measureMode, TRMeasureParameter measureParameters, Transformer.TrafoCombinationsKZ combiKZ = null)
    {
        // An old firmware version only produces a message and does not stop the measurement.
        CheckFWTR(225);
        if (ActState.isErrorEmergency())
        {
            SendInfo(DCMessage.ExcEmergencyPressed);
            return false;
        }

        if (!ActState.isAnyReady())
        {
            SendInfo(MAtosMessage.ExcmAtosNotReady);
            return false;
        }

        // Every branch below queues commands that carry this TrafoTR, so later changes to its
        // parameters reach the queued steps.
        TrafoTR trafo = new()
        {
            MeasParameter = measureParameters,
            TrafoKZ = combiKZ,
        };

        MasterModeTR();
        switch (measureMode)
        {
            case eTRMeasureMode.Detect_Transformer:
                // Detection ignores combiKZ and uses the generic three-phase combination with
                // vector group V0.
                trafo.TrafoKZ = new Transformer.TrafoCombinationsKZ(Transformer.Tables.Gen_Combi_3P3p, Transformer.VectorGroups.V0, false);
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_DetectTrafo, trafo);
                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.Detect_Kennzahl:
                // Detection needs both winding types known. The vector group is reset to unknown,
                // and the D13 setting is kept.
                if ((combiKZ?.TrafoCombi == null) || (combiKZ.TrafoCombi.WindingCombi.TypPrim.PrimText == "?") || (combiKZ.TrafoCombi.WindingCombi.TypSec.SecText == "?"))
                {
                    SendInfo(DCMessage.ErrTRUnknKZ);
                    return false;
                }

                trafo.TrafoKZ = new Transformer.TrafoCombinationsKZ(combiKZ.TrafoCombi, Transformer.VectorGroups.Ukn, combiKZ.D13);
                TRMeasureParameter measPara = trafo.MeasParameter;
                measPara.TRTestVolt ??= new TRTestVoltage(10.0);
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_DetectKZ, trafo);
                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.MeasureRatio:
                // A ratio run needs a known vector group. Results are cleared for the number of
                // steps before the HX check and the optional voltage detection.
                if ((combiKZ == null) || (combiKZ.VG == null) || combiKZ.VG.isUnk)
                {
                    SendInfo(DCMessage.ErrTRUnknTrafo);
                    return false;
                }

                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_ClearResult_Para, trafo.MeasParameter.GoParameter.Steps);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_ChkHX, trafo);
                if (trafo.MeasParameter.TRTestVolt.AutoDetect)
                {
                    QueCmd.NewCmd(MATOSCommands.eCommands.TR_DetectOptimalVoltage, trafo);
                }

                if (measureParameters.TapControllerParameter != null)
                {
                    // An OLTC tap changer is run as DeTC in this mode. The controller restarts
                    // with those parameters, and GoParameter is rebuilt from the caption and
                    // AllSteps plus a trailing space.
                    if (measureParameters.TapControllerParameter.ChangerType == TapChangerType.OLTC)
                    {
                        measureParameters.TapControllerParameter.ChangerType = TapChangerType.DeTC;
                    }
                    TapController.Restart(measureParameters.TapControllerParameter);
                    measureParameters.GoParameter = new mAtosGoParameter(measureParameters.GoParameter.Caption, measureParameters.GoParameter.AllSteps + " ", true);
                    var Anz = TapController.Parameter.NumberOfTapsToMeasure;
                    // The loop queues one measurement per tap with a tap wait between them but
                    // none after the last one. Example: 3 taps queue ABC, wait, ABC, wait, ABC. A
                    // count of 0 queues no measurement.
                    while (--Anz >= 0)
                    {
                        QueCmd.NewCmd(MATOSCommands.eCommands.TR_MesseABC, trafo);
                        if (Anz > 0)
                        {
                            QueCmd.NewCmd(MATOSCommands.eCommands.TR_TapWait);
                        }
                    }
                }
                else
                {
                    // Without tap parameters the controller restarts with null, so it reports no
                    // tap and the tap chosen before stays, and exactly one measurement is queued.
                    TapController.Restart(null);
                    QueCmd.NewCmd(MATOSCommands.eCommands.TR_MesseABC, trafo);
                }

                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.Detect_OptimalVoltage:
                if ((combiKZ == null) || (combiKZ.VG == null) || combiKZ.VG.isUnk)
                {
                    SendInfo(DCMessage.ErrTRUnknTrafo);
                    return false;
                }
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                // If AutoDetect is off, only Start and Finish are queued.
                if (trafo.MeasParameter.TRTestVolt.AutoDetect)
                {
                    QueCmd.NewCmd(MATOSCommands.eCommands.TR_DetectOptimalVoltage, trafo);
                }

                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.Detect_SCIOptimalVoltage:
                if ((combiKZ == null) || (combiKZ.VG == null) || combiKZ.VG.isUnk)
                {
                    SendInfo(DCMessage.ErrTRUnknTrafo);
                    return false;
                }
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                if (trafo.MeasParameter.TRTestVolt.AutoDetect)
                {
                    QueCmd.NewCmd(MATOSCommands.eCommands.SCI_DetectOptimalVoltage, trafo);
                }

                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.MeasureImpH:
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_ClearResult_Para, trafo.MeasParameter.GoParameter.Steps);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_MesseABC, trafo);
                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.MeasureImpHSweep:
                if ((combiKZ == null) || (combiKZ.VG == null) || combiKZ.VG.isUnk)
                {
                    SendInfo(DCMessage.ErrTRUnknTrafo);
                    return false;
                }
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                // For the sweep, the SCI voltage detection runs before the results are cleared, so
                // the chosen voltage is set before the sweep command.
                if (trafo.MeasParameter.TRTestVolt.AutoDetect)
                {
                    QueCmd.NewCmd(MATOSCommands.eCommands.SCI_DetectOptimalVoltage, trafo);
                }

                QueCmd.NewCmd(MATOSCommands.eCommands.TR_ClearResult_Para, trafo.MeasParameter.GoParameter.Steps);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_MeasureImpHFreqSweep, trafo);
                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.Measure_MagBalance:
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                QueCmd.NewCmd(MATOSCommands.eCommands.MB_ClearResult_Para, trafo.MeasParameter.GoParameter.Steps);
                if (trafo.MeasParameter.TRTestVolt.AutoDetect)
                {
                    QueCmd.NewCmd(MATOSCommands.eCommands.TR_DetectOptimalVoltage, trafo);
                }

                QueCmd.NewCmd(MATOSCommands.eCommands.TR_MesseMagBalance, trafo);
                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            case eTRMeasureMode.MeasureLL:
                // Line-to-line measurement runs without a transformer combination, and only the
                // plain result clear is queued.
                measureParameters.TRMeasureSetup.CompareEquals(TRMeasureSetup.Imp_H);
                trafo.TrafoKZ = null;
                trafo.MeasParameter = measureParameters;
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_ClearResult);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_MesseLL, trafo);
                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            // Forced calibration always runs the automatic normal/inverse step first, then the
            // slow forced calibration.
            case eTRMeasureMode.CalibForced:
                QueCmd.NewCmd(MATOSCommands.eCommands.Start);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_NorInv_Auto);
                QueCmd.NewCmd(MATOSCommands.eCommands.TR_MakeCalib, CalibTRParameter.SlowForced);
                QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
                break;

            default:
                // Unknown modes queue nothing and report not ready.
                SendInfo(MAtosMessage.ExcmAtosNotReady);
                return false;
        }

        OnMeasureStarted(new EventArgs());
        return true;
    }

    public void CheckFWTR(int Vers)
    {
        // Compares the TR firmware version with Vers and only reports when it is lower.
        if (Device.FWTR.Vers_Vvv < Vers)
        {
            SendInfo(MAtosMessage.ErrFWVersions, $"TR {Device.FWTR.Vers_Vvv}");
        }

    }

    private void AutoVoltage(TrafoTR trafo)
    {
        // div is 50 Hz divided by the test frequency, rounded, with a floor of 0.8. At 50 or 60 Hz
        // it is 1, at 16.7 Hz it is 3, and above 100 Hz the quotient rounds to 0 and the floor
        // gives 0.8. At exactly 100 Hz the 0.5 rounds to 0 under the default to-even rounding.
        double div = Math.Max(0.8, Math.Round(50.0f / trafo.MeasParameter.Freq.As_Hz()));
        // The clipping latch is cleared so that only clipping from this probe remains.
        MAtosFlgs.TR_ACClipping.ValueLatched = false;
        try
        {
            if (!ActState.isTRReady())
            {
                SendInfo(MAtosMessage.ExcmAtosNotReady);
            }

            ActState.Set(Status.TR, Status.TRWorking);
            // The probe voltage is 40 V above 100 Hz, and otherwise 50 V divided by div, for
            // example about 16.7 V at div 3.
            TRTestVoltage TestVolt = TRTestVoltage.Ut_40V;
            if (div > 0.9)
            {
                TestVolt = new TRTestVoltage(50 / div);
            }

            Transformer.RelaisCombination rel = Transformer.RelaisCombination.GetRelaisCombinationTR(trafo.TrafoKZ, trafo.TrafoKZ.VG);
            // One quick H-side reading through the transformer's relay combination. Its RMS
            // current is converted from A to mA.
            double Iest = TR_Check_MeasImpQuick(TRMeasureSetup.TR_H_hl, TestVolt,
            rel.PrimSec.Prim.Value, rel.PrimSec.Sec.Value,
            false, null, ChkAutovolt, null).Itrms * 1000.0;
            double Usel;
            // Only div 2 or more takes this branch. The current is multiplied by div before the
            // table is applied.
            if (div > 1.1)
            {
                Iest *= div;
                if (Iest > 50.0)
                {
                    Usel = 4;
                }
                else if (Iest > 20)
                {
                    Usel = 10;
                }
                else if (Iest > 10)
                {
                    Usel = 20;
                }
                else if (Iest > 5)
                {
                    Usel = 50;
                }
                else if (Iest > 2.5)
                {
                    Usel = 100;
                }
                else if (Iest > 1.66)
                {
                    Usel = 150;
                }
                else
                {
                    Usel = 250;
                }
            }
            else
            {
                // Table for div 0.8 or 1: the higher the probe current, the lower the chosen
                // voltage. For example, 30 mA selects 10 V.
                if (Iest > 100.0)
                {
                    Usel = 4;
                }
                else if (Iest > 20.0)
                {
                    Usel = 10;
                }
                else if (Iest > 5.0)
                {
                    Usel = 40;
                }
                else if (Iest > 1.0)
                {
                    Usel = 100;
                }
                else
                {
                    Usel = 250;
                }
            }

            // The table voltage is divided by div again. Example at 16.7 Hz: 4 mA times 3 is 12
            // mA, which selects 20 V, and 20 V / 3 gives about 6.7 V. Above 100 Hz the voltage is
            // kept as it is.
            if (div > 0.9)
            {
                Usel /= div;
            }

            TRTestVoltage VoltSelec = new TRTestVoltage(Usel);

            SendInfo(MAtosMessage.DataSelectedVolt, VoltSelec, $"  {Iest:F1} mA");
            SendInfo(DCMessage.Debug, $"AutoVoltage: {VoltSelec.Caption} It={Iest:F1}mA {trafo.MeasParameter.Freq.As_Hz()}Hz");
            // The choice is written into the shared parameters that the queued measurements read.
            trafo.MeasParameter.TRTestVolt = VoltSelec;
            CheckStatus();
        }
        catch
        {
            return;
        }
        finally
        {
            ActState.Set(Status.TR, Status.TRReady);
        }
    }

    private double CalcOptimalVoltage2(GotResultTR resTR)
    {
        // The reciprocal of the probe current in amperes. With the 1 V probe used by
        // AutoVoltageSCI, this equals the impedance in ohms.
        double R200Ohm = 1 / resTR.Itrms;
        double Usel;
        if (R200Ohm < 25)
        {
            // Below 25, the voltage is 0.8 times that value, capped at 4 and rounded to 0.2 V
            // steps, with a minimum of 0.6. Examples: 0.5 A gives 2, so 1.6 V; 2 A gives 0.5, so
            // 0.4, which is raised to 0.6 V; 0.1 A gives 10, so 4 V.
            Usel = Math.Max(Math.Round(Math.Min(4, R200Ohm * 0.8) * 5) / 5, 0.6);
        }
        else if (R200Ohm < 400)
        {
            Usel = 10;
        }
        else if (R200Ohm < 2500)
        {
            Usel = 40;
        }
        else
        {
            Usel = 100;
        }

        return Usel;
    }

    private void AutoVoltageSCI(TrafoTR trafo)
    {
        MAtosFlgs.TR_ACClipping.ValueLatched = false;
        try
        {
            if (!ActState.isTRReady())
            {
                SendInfo(MAtosMessage.ExcmAtosNotReady);
            }
            ActState.Set(Status.TR, Status.TRWorking);
            // The probe always uses 50 Hz and 1 V, whatever the measurement frequency. TRFrequency
            // gets the value scaled by 1000.
            double floq = 50.0;
            TRFrequency frequency = new TRFrequency((int)Math.Round(floq * 1000));
            TRTestVoltage TestVoltTemp = new TRTestVoltage(1, frequency);
            // The SCI relay combination depends on whether the setup is Imp_H and on the D13
            // setting.
            Transformer.RelaisCombination rel = Transformer.RelaisCombination.GetRelaisCombinationSCI(trafo.TrafoKZ.TrafoCombi, trafo.TrafoKZ.VG, trafo.MeasParameter.TRMeasureSetup == TRMeasureSetup.Imp_H, trafo.TrafoKZ.D13);
            GotResultTR res = TR_Check_MeasImpQuick(TRMeasureSetup.TR_H_hl, TestVoltTemp, rel.PrimSec.Prim.Value, rel.PrimSec.Sec.Value, false, null, ChkAutovolt, frequency);
            TRTestVoltage VoltSelec = new TRTestVoltage(CalcOptimalVoltage2(res));
            SendInfo(MAtosMessage.DataSelectedVolt, VoltSelec, $"  {res.Itrms * 1000:F1} mA");
            SendInfo(DCMessage.Debug, $"AutoVoltage: {VoltSelec.Caption} It={res.Itrms * 1000:F1}mA {floq}Hz");
            trafo.MeasParameter.TRTestVolt = VoltSelec;
            CheckStatus();
        }
        catch
        {
            return;
        }
        finally
        {
            ActState.Set(Status.TR, Status.TRReady);

        }
    }

    private void MakeCalibTRRatio(CalibTRParameter calpara, bool Silent)
    {
        int TimeOut = 0;

        // Each process result restarts the timeout window.
        void nehmeProzssergebniss(object? _, bool val)
        {
            if (val) TimeOut = 0;
        }
        // Calibration is refused with an exception while WR is active.
        if (ActState.isWR())
        {
            throw new ExCept.ExcError();
        }

        // Auto skips the run when the uncalibrated flag is clear and reports the stored
        // calibration date.
        if ((calpara.Condition == CalibTRParameter.eCond.Auto) && !MAtosFlgs.TR_Uncalib.Value)
        {
            SendInfo(DCMessage.Info, "Calib not necessary, lastcalibdate= ", Device.Parameter.CalibInfo["Date"]);
            return;
        }

        SendInfo(DCMessage.Info, "StartCalibTR()", "Calib");
        ActState.SetSubState(Status.TRTest);
        try
        {
            // The handler stays subscribed only for the calibration. The finally block always
            // removes it, on every exit path.
            MAtosFlgs.TR_ProcResult.OnChange += nehmeProzssergebniss;
            RYI_Responds Res;
            // The command is the fast or normal calibration command, followed by the current date
            // as day, month and four-digit year.
            Res = _Drv.ExecCmdPara(
                $"{(calpara.Speed == CalibTRParameter.eSpeed.Fast ? "Tcalf," : "Tcal,")}{DateTime.Now:ddMMyyyy}",
                out _, 100);
            if (Res.IfOk())
            {
                switch (Res.Code)
                {
                    // Code 1 means the calibration started. Status is polled every 200 ms until
                    // the end-of-process flag is set, Stop is requested, or 20000 ms pass, which
                    // is about 100 polls.
                    case 1:
                        SendInfo(MAtosMessage.InfoCalibWorking);
                        MainStatusHandlerTR(false, false, out GotResultTR _);
                        Thread.Sleep(200);
                        while (!MAtosFlgs.TR_EndOfProc.Value)
                        {
                            MainStatusHandlerTR(false, false, out GotResultTR _);
                            if (Stop)
                            {
                                break;
                            }

                            // On timeout the method reports a calibration error and returns, and
                            // the finally cleanup still runs.
                            if (TimeOut > 20000)
                            {
                                SendInfo(DCMessage.ErrCalib);
                                return;
                            }

                            Thread.Sleep(200);
                            TimeOut += 200;
                        }

                        // After the loop, system info is read again, and the outcome is reported
                        // by calibration validity, not by the end flag.
                        GetMAtosSysInfo(4);
                        SendInfo(!Device.IsCalibValid() ? DCMessage.ErrCalib : MAtosMessage.InfoCalibEnd);
                        break;

                    case 2:
                        SendInfo(DCMessage.ErrCalib);
                        break;

                    case 3:
                    case 15:
                    case 16:
                    default:
                        SendInfo(DCMessage.ErrRespNotOk, Res);
                        break;
                }
            }
        }
        catch (Exception)
        {
            SendInfo(DCMessage.ErrCalib);
        }
        finally
        {
            // Cleanup always sends two fixed commands, unhooks the handler, restores the TR ready
            // substate and switches TR power off, even after an error or timeout.
            _Drv.ExecCmdPara("tp0", out _, 0);
            _Drv.ExecCmdPara("tr 0,0", out _, 0);
            MAtosFlgs.TR_ProcResult.OnChange -= nehmeProzssergebniss;
            ActState.SetSubState(Status.TRReady);
            TRPower(TRPowerStates.Off, false);
        }
    }
}
