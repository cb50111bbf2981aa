/*
 * Runs quick checks before a transformer measurement: which terminal cables are plugged in,
 * whether a winding links pairs of terminals, whether the H0/X0, H1-2/X1-2 and terminal-3 paths
 * and the earth path respond, and whether the H-X setup is plausible. Most checks go through
 * TR_Check_MeasImpQuick, which loads impedance-mode parameters, switches the H and X relays,
 * applies a test voltage, sends "tc" and polls results every 200 ms until enough usable results
 * arrive or a timeout ends. Its finally block restores the saved measure time, returns protection
 * to auto, powers off and sets both relay groups idle, so each check starts from the idle relay
 * state. The checks share the NewParameter queue, ActualParameterTR and the DisableTRProtect flag,
 * and most of them return early when Stop is set.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.DrabeDex.Devices;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;
using Peldetix.Device.TransformerTable;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Resources;
using System.Text;
using System.Threading;
using static Peldetix.Device.Driver.Lib.DeviceControl.IDeviceControl;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev.MAtosFlgs;
using static Peldetix.Device.Driver.DrabeDex.Devices.TRMeasureSetup;
using Peldetix.Device.Driver.Lib.SerialDriver;


namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public partial class DeviceControlDev : IDisposable, IDeviceControl
    {
        //basis für Connection mit H oder X
        private string ListToString(Dictionary<string, double> dict)
        {
            // Builds a comma-separated "key=value" list in the dictionary's enumeration order,
            // with each value multiplied by 1000 and printed with three decimals; an empty
            // dictionary gives "".
            StringBuilder sb = new StringBuilder();
            sb.Append("");
            for (int i = 0; i < dict.Count(); i++)
            {
                if (i > 0)
                    sb.Append(',');

                sb.Append(dict.ElementAt(i).Key);
                sb.Append('=');
                // Example: a value of 0.0125 is written as "12.500"; "F3" uses the current
                // culture's decimal separator.
                sb.Append((dict.ElementAt(i).Value * 1000).ToString("F3"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Throws for any side other than 'H' or 'X' and returns false without measuring when Stop
        /// is set; otherwise one impedance measurement decides, and |Z| below 10000 counts as
        /// present.
        /// </summary>
        private bool TR_Check_H0X0_Quick(char side)
        {
            if (side != 'X' && side != 'H') throw new ArgumentException("H oder X");
            LogMessage($"Start TR_Check_{side}0_Quick()");

            if (Stop) return false;
            if (side == 'H')
            {
                GotResultTR res1 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, ChkH0X0_testvolt, "H1-H0", "X-0123");
                return res1.Zabs < 10000;
            }
            else
            {
                GotResultTR res2 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, ChkH0X0_testvolt, "H-0123", "X1-X0");
                return res2.Zabs < 10000;
            }


        }
        /// <summary>
        /// On the H side four measurements are run, each with its own full relay and power cycle,
        /// but only the first result decides. A result with almost no current and a voltage under
        /// 30% of the set voltage gives false. Example: Uset 10, U1 2, Itrms 0.005 gives a ratio of
        /// 0.2, so false. Otherwise |Z| below 20000 gives true.
        /// </summary>
        private bool TR_Check_H12X12_Quick(char side)
        {
            if (side != 'X' && side != 'H') throw new ArgumentException("H oder X");

            if (Stop) return false;
            if (side == 'H')
            {
                var res1 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, ChkH0X0_testvolt, "H1-2", "X-12");
                var res1no = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, ChkH0X0_testvolt, "H1-2", "X-");
                var res1s = TR_Check_MeasImpQuick(TRMeasureSetup.TR_H_hl, ChkH0X0_testvolt, "H1-2", "X1-2");
                var res1ns = TR_Check_MeasImpQuick(TRMeasureSetup.TR_H_hl, ChkH0X0_testvolt, "H1-2", "X-12");

                LogMessage($"Start TR_Check_{side}12_Quick()  Zabs={res1.Zabs} Itrms={res1.Itrms}  U1={res1.U1.Magnitude:F2}");
                if (res1.Itrms < 0.01 && (res1.U1.Magnitude / res1.Uset) < 0.3) return false;

                return res1.Zabs < 20000;
            }
            else
            {
                var res1 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, ChkH0X0_testvolt, "H-0123", "X3-0");
                LogMessage($"Start TR_Check_{side}12_Quick()  Zabs={res1.Zabs} Itrms={res1.Itrms}  U1={res1.U1.Magnitude}");
                if (res1.Itrms < 0.01 && (res1.U1.Magnitude / res1.Uset) < 0.3) return false;

                return res1.Zabs < 20000;
            }
        }

        /// <summary>
        /// Returns infinity when the measured voltage stays below 30% of the set voltage; otherwise
        /// divides the set voltage by the current. Example: Uset 10 and |I1| 0.002 give 5000.
        /// </summary>
        static double CalcZ(GotResultTR res)
        {
            if (res.U1.Magnitude < 0.3 * res.Uset) return double.PositiveInfinity;

            return res.Uset / res.I1.Magnitude;
        }

        /// <summary>
        /// Treats the path as connected when Uset/|I1| stays under 1,000,000. Example: 5 V and 10
        /// µA give 500,000, so connected; zero current gives infinity, so not connected.
        /// </summary>
        static bool TransformerConnected(GotResultTR res)
        {
            return Math.Abs(res.Uset / res.I1.Magnitude) < 1000000;
        }


        /// <summary>
        /// Measures only terminal pairs whose cables are reported present, each at 55 kHz with a
        /// protected test voltage. Flags are OR-ed, so a terminal is marked connected if any pair
        /// containing it showed a connection. On the H side the pair flags T12, T13, T23 and T10 of
        /// cables select the pairs; on the X side both single-terminal flags must be set. When Stop
        /// is set between measurements, an empty TerminalState is returned and earlier results are
        /// dropped.
        /// </summary>
        private TerminalState TR_Check_Trafo_connected(char side, TerminalState cables)
        {
            if (side != 'X' && side != 'H') throw new ArgumentException("H oder X");
            if (Stop) return new();

            var IAsense = new TRTestVoltage_10VProtect(5);
            var Imp_f55k = new TRFrequency(55000);

            TerminalState result = new TerminalState();

            if (side == 'H')
            {
                if (cables.T12)
                {
                    var res1 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, IAsense, "H1-2", "X-123", freq: Imp_f55k);
                    bool b = TransformerConnected(res1);
                    result.T1 |= b;
                    result.T2 |= b;
                }
                if (Stop) return new();
                if (cables.T13)
                {
                    var res2 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, IAsense, "H3-1", "X-123", freq: Imp_f55k);
                    bool b = TransformerConnected(res2);
                    result.T1 |= b;
                    result.T3 |= b;
                }
                if (Stop) return new();
                if (cables.T23)
                {
                    var res3 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, IAsense, "H3-2", "X-123", freq: Imp_f55k);
                    bool b = TransformerConnected(res3);
                    result.T2 |= b;
                    result.T3 |= b;
                }
                if (Stop) return new();

                if (cables.T10)
                {
                    var res4 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, IAsense, "H0-1", "X-123", freq: Imp_f55k);
                    bool b = TransformerConnected(res4);
                    result.T0 |= b;
                    result.T1 |= b;
                }

            }
            else
            {
                if (cables.T1 && cables.T2)
                {
                    var res1 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, IAsense, "H-123", "X1-2", freq: Imp_f55k);
                    bool b = TransformerConnected(res1);
                    result.T1 |= b;
                    result.T2 |= b;
                }
                if (Stop) return new();

                if (cables.T1 && cables.T3)
                {
                    var res2 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, IAsense, "H-123", "X3-1", freq: Imp_f55k);
                    bool b = TransformerConnected(res2);
                    result.T1 |= b;
                    result.T3 |= b;
                }
                if (Stop) return new();

                if (cables.T2 && cables.T3)
                {
                    var res3 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, IAsense, "H-123", "X3-2", freq: Imp_f55k);
                    bool b = TransformerConnected(res3);
                    result.T2 |= b;
                    result.T3 |= b;
                }
                if (Stop) return new();

                if (cables.T1 && cables.T0)
                {
                    var res4 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, IAsense, "H-123", "X0-1", freq: Imp_f55k);
                    bool b = TransformerConnected(res4);
                    result.T0 |= b;
                    result.T1 |= b;
                }
            }

            LogMessage($"Start TR_Check_{side}1230_Quick()  Trafo Connected {result}");
            return result;
        }

        /// <summary>
        /// Same scheme as TR_Check_H0X0_Quick but on the terminal-3 relay paths, with the same
        /// 10000 limit on |Z|.
        /// </summary>
        private bool TR_Check_H3X3_Quick(char side)
        {
            if (side != 'X' && side != 'H') throw new ArgumentException("H oder X");
            LogMessage($"Start TR_Check_{side}3_Quick()");

            if (side == 'H')
            {
                GotResultTR res1 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, ChkH0X0_testvolt, "H1-3", "X-123");
                return res1.Zabs < 10000;
            }
            else
            {
                GotResultTR res1 = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, ChkH0X0_testvolt, "H-123", "X1-3");
                return res1.Zabs < 10000;
            }
        }

        /// <summary>
        /// Defaults to ChkH0X0_mt and 55 kHz when no measure time or frequency is given. Each extra
        /// command in cmds is first offered to SetParameterTR and is executed directly only if that
        /// returns false. Returns the last result read, even when the loop ended on timeout rather
        /// than readiness.
        /// </summary>
        private GotResultTR TR_Check_MeasImpQuick(TRMeasureSetup trmeas, TRTestVoltage volt, string RelH, string RelX,
            bool Silent = false, ICollection<mATOSCommand> cmds = null, TRMeasureTime trmeasuretime = null, TRFrequency freq = null, bool Selfcheck = false)
        {
            GotResultTR Res = null;

            // Vorherige Einstellung vom TRMeasureTime speichern
            TRMeasureTime oldTRMeasureTime = ActualParameterTR.MeasureTime;

            if (trmeasuretime == null) trmeasuretime = ChkH0X0_mt;

            if (freq == null) freq = new(55000);

            // Starts from an empty queue and invalidated current parameters, so only impedance
            // mode, the setup and the frequency are applied by SetAllParameter before the relays
            // switch.
            NewParameter.Clear();
            ActualParameterTR.Invalidate();
            NewParameter.Enqueue(TRMeasureMode.Imp);
            SendInfo(MAtosMessage.DataRelais, $"{RelH}:{RelX}");
            NewParameter.Enqueue(trmeas);
            NewParameter.Enqueue(freq);

            SetAllParameter();

            new WRRelaisH(RelH).ExecCommand(WRRelais.RelInv.normal);
            new WRRelaisX(RelX).ExecCommand(WRRelais.RelInv.normal);

            if (cmds != null)
            {
                foreach (var cmd in cmds)
                {
                    if (!SetParameterTR(cmd, false)) cmd.ExecCommand();
                }
            }

            try
            {
                // Set inside try, so the finally block restores the earlier measure time even if
                // applying the voltage or polling throws.
                ActualParameterTR.MeasureTime = trmeasuretime;

                volt.ExecCommand();
                SendCommandOk("tc");

                TimeOut TimeOut1 = new(2500);
                bool ready = false;
                int i = 0;

                // Passes with no result are skipped without counting until the 2500 ms timeout
                // ends. Each counted result raises i. Normally 5 results are needed, plus U1 above
                // 1 or Itrms above 0.05. With Selfcheck, 8 results are needed and U1 must exceed
                // 80% of the test voltage; for example, with Utest 10 V, U1 must exceed 8.
                do
                {
                    Thread.Sleep(200);
                    RYI_Responds msg_t = StatusHandler_TR_Res(false, out Res);
                    StatusHandler_WR_MAIN(false, out GotResultWR resWR);

                    if (!TimeOut1.IsEnd && msg_t == RYI_Responds.cRYI_NoResult) continue;
                    i++;
                    if (Selfcheck)
                    {
                        ready = i >= 8 && (Res.U1.Magnitude > 0.8 * volt.Utest_V || Res.Itrms > 0.05);
                    }
                    else
                    {
                        ready = i >= 5 && (Res.U1.Magnitude > 1 || Res.Itrms > 0.05);
                    }

                    if (!Silent) SendInfo(DCMessage.Debug, Res.ToString());
                } while (!ready && TimeOut1.IsNotEnd);
            }
            catch { throw; }
            finally
            {
                // Cleanup order: measure time, protection back to auto, power Off, setup TR_H_hl,
                // then both relay groups idle. TR_Check_MeasTRQuick and TR_Check_CablePlugedIn use
                // Suspend here instead of Off.
                ActualParameterTR.MeasureTime = oldTRMeasureTime;
                WRProtect.WRProtect_auto.ExecCommand();
                TRPower(TRPowerStates.Off, true);

                TRMeasureSetup.TR_H_hl.ExecCommand();
                WRRelaisH.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                WRRelaisX.RelIdle.ExecCommand(WRRelais.RelInv.normal);
            }

            return Res;
        }


        /// <summary>
        /// Checks terminals 1, 2, 3 and 0 in that order, each with its own measurement cycle;
        /// throws for a side other than 'H' or 'X'.
        /// </summary>
        TerminalState TR_Check_CablePlugedIn(char side)
        {
            if (side == 'H' || side == 'X')
            {
                TerminalState state = new()
                {
                    T1 = TR_Check_CablePlugedIn(side, "1"),
                    T2 = TR_Check_CablePlugedIn(side, "2"),
                    T3 = TR_Check_CablePlugedIn(side, "3"),
                    T0 = TR_Check_CablePlugedIn(side, "0"),
                };
                SendInfo(DCMessage.Debug, $"Terminal {side}{state} pluged in");
                return state;
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Switches only the relay of the chosen side and keeps TR protection disabled until the
        /// finally block. Returns true as soon as any counted result shows U1 above 5, and gives up
        /// after 5 counted results. Exceptions inside the try are swallowed, so the method then
        /// reports the cable as not plugged in.
        /// </summary>
        bool TR_Check_CablePlugedIn(char side, string RelHX)
        {
            if (Stop) return false;
            TRMeasureTime mt = ActualParameterTR.MeasureTime;

            LogMessage($"TR_Check_CablePlugedIn( {side}, {RelHX})");

            NewParameter.Clear();
            ActualParameterTR.Invalidate();
            NewParameter.Enqueue(TRMeasureMode.Imp);
            // Set before the relay switches so protection stays off for the whole probe; the
            // finally block clears it again.
            DisableTRProtect = true;

            SendInfo(MAtosMessage.DataRelais, side.ToString() + RelHX);

            WRRelais wrRel;
            switch (side)
            {
                case 'H':
                    NewParameter.Enqueue(TRMeasureSetup.Imp_H);
                    wrRel = new WRRelaisH(RelHX);
                    break;
                case 'X':
                    NewParameter.Enqueue(TRMeasureSetup.Imp_L);
                    wrRel = new WRRelaisX(RelHX);
                    break;
                default:
                    throw new ArgumentException("H oder X");
            }
            NewParameter.Enqueue(new TRFrequency(55000));

            SetAllParameter();

            wrRel.ExecCommand(WRRelais.RelInv.normal);

            try
            {
                ActualParameterTR.MeasureTime = ChkH0X0_mt;

                new TRTestVoltage_10VProtect(8).ExecCommand();
                SendCommandOk("tc");

                TimeOut TimeOut1 = new(1500);
                int i = 0;

                do
                {
                    Thread.Sleep(200);
                    RYI_Responds msg_t = StatusHandler_TR_Res(false, out GotResultTR Res);
                    StatusHandler_WR_MAIN(false, out GotResultWR resWR);

                    if (!TimeOut1.IsEnd && msg_t == RYI_Responds.cRYI_NoResult) continue;
                    i++;
                    if (Res.U1.Magnitude > 5)
                    {
                        LogMessage($"Cable {side}{RelHX} pluged in");
                        // Returning from inside try still runs the finally block, so power and
                        // relays are reset on this path too.
                        return true;
                    }
                    if (i >= 5)
                    {
                        break;
                    }
                } while (true);
            }
            catch { }
            finally
            {
                ActualParameterTR.MeasureTime = mt;
                WRProtect.WRProtect_auto.ExecCommand();

                // Suspends power instead of switching it off, unlike TR_Check_MeasImpQuick.
                TRPower(TRPowerStates.Suspend, true);
                TRMeasureSetup.TR_H_hl.ExecCommand();
                WRRelaisH.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                WRRelaisX.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                DisableTRProtect = false;
            }
            LogMessage($"Cable {side}{RelHX} NOT pluged in");
            return false;
        }

        /// <summary>
        /// Works like TR_Check_MeasImpQuick without a frequency parameter or Selfcheck option, with
        /// a 1500 ms timeout and with power suspended at the end.
        /// </summary>
        GotResultTR TR_Check_MeasTRQuick(TRMeasureSetup trmeas, TRTestVoltage volt, string RelH, string RelX,
            bool Silent = false, ICollection<mATOSCommand> cmds = null, TRMeasureTime trmeasuretime = null)
        {
            GotResultTR Res = null;

            // Vorherige Einstellung vom TRMeasureTime speichern
            TRMeasureTime oldTRMeasureTime = ActualParameterTR.MeasureTime;

            if (trmeasuretime == null) trmeasuretime = ChkH0X0_mt;

            NewParameter.Clear();
            ActualParameterTR.Invalidate();
            NewParameter.Enqueue(TRMeasureMode.Imp);
            SendInfo(MAtosMessage.DataRelais, $"{RelH}:{RelX}");
            NewParameter.Enqueue(trmeas);

            SetAllParameter();

            new WRRelaisH(RelH).ExecCommand(WRRelais.RelInv.normal);
            new WRRelaisX(RelX).ExecCommand(WRRelais.RelInv.normal);

            if (cmds != null)
            {
                foreach (var cmd in cmds)
                {
                    if (!SetParameterTR(cmd, false)) cmd.ExecCommand();
                }
            }

            try
            {
                ActualParameterTR.MeasureTime = trmeasuretime;

                volt.ExecCommand();
                SendCommandOk("tc");

                TimeOut TimeOut1 = new(1500);
                bool ready = false;
                int i = 0;

                do
                {
                    Thread.Sleep(200);
                    RYI_Responds msg_t = StatusHandler_TR_Res(false, out Res);
                    StatusHandler_WR_MAIN(false, out GotResultWR resWR);

                    if (!TimeOut1.IsEnd && msg_t == RYI_Responds.cRYI_NoResult) continue;
                    i++;
                    ready = i >= 5 && (Res.U1.Magnitude > 1 || Res.Itrms > 0.05);

                    if (!Silent) SendInfo(DCMessage.Debug, Res.ToString());
                } while (!ready && TimeOut1.IsNotEnd);
            }
            catch { throw; }
            finally
            {
                ActualParameterTR.MeasureTime = oldTRMeasureTime;
                WRProtect.WRProtect_auto.ExecCommand();

                TRPower(TRPowerStates.Suspend, true);
                TRMeasureSetup.TR_H_hl.ExecCommand();
                WRRelaisH.RelIdle.ExecCommand(WRRelais.RelInv.normal);
                WRRelaisX.RelIdle.ExecCommand(WRRelais.RelInv.normal);
            }
            return Res;
        }


        /// <summary>
        /// Neither switches relays nor queues parameters; it measures with whatever setup the
        /// caller left in place. It applies protection OnL, the H-X test voltage and two gain
        /// modes, then polls for up to 2500 ms. It always returns 0; problems are reported only by
        /// throwing ExcTestSetupHX.
        /// </summary>
        private int TR_Check_HX_Quick(TrafoTR trafo, string TermPwr)
        {
            LogMessage("Start TR_Check_HX_Quick()");
            DisableTRProtect = true;

            GotResultTR Res = null;
            TRMeasureTime oldTRMeasureTime = ActualParameterTR.MeasureTime;

            try
            {
                ActualParameterTR.MeasureTime = ChkHX_mt;

                WRProtect.WRProtect_OnL.ExecCommand();
                ChkHX_testvolt.ExecCommand();
                TRGainMode.Gain_N___3.ExecCommand();
                TRGainMode.Gain_X__2_.ExecCommand();

                TimeOut TimeOut1 = new(2500);
                bool ready = false;
                int i = 0;

                do
                {
                    Thread.Sleep(200);
                    RYI_Responds msg_t = StatusHandler_TR_Res(false, out Res);
                    StatusHandler_WR_MAIN(false, out GotResultWR resWR);

                    // i counts only passes with a result. The first such pass only clears
                    // WR_ProtSenseX, so it can never throw. Later passes throw when the protection
                    // sense is set from the fourth result on, or when a usable signal shows |turns
                    // ratio| below 0.5. Example: U1 2 with a ratio of 0.3 throws.
                    if (!TimeOut1.IsEnd && msg_t == RYI_Responds.cRYI_NoResult) continue;
                    bool test = Res.U1.Magnitude > 1 || Res.Itrms > 0.05;
                    LogMessage($"TR_Check_HX_Quick() N={i}  TR={Res.Turnsratio:F3}  ProtSense='{WR_ProtSenseX.Value}' U1={Res.U1.Magnitude:F3} Itrms={Res.Itrms:F3}");
                    if (i == 0)
                    {
                        WR_ProtSenseX.SetValue(false);
                    }
                    else if ((i > 2 && WR_ProtSenseX.Value) || (test && Math.Abs(Res.Turnsratio) < 0.5))
                    {
                        SendInfo(DCMessage.Info, $"TR_Check_HX_Quick() N={i}  TR={Res.Turnsratio:F3}  ProtSense='{WR_ProtSenseX.Value}' U1={Res.U1.Magnitude:F3} Itrms={Res.Itrms:F3}");
                        throw new ExcTestSetupHX();
                    }
                    
                    i++;
                    // The non-short-circuit & gives the same value as && here; readiness needs 3
                    // results and a usable signal.
                    ready = i >= 3 & test;
                    StringBuilder sb = Res.ToString(new StringBuilder());
                    SendInfo(DCMessage.Debug, sb.ToString());
                } while (!ready && TimeOut1.IsNotEnd);
            }
            finally
            {
                // Runs in finally, so the connection check also sees the last result when
                // ExcTestSetupHX was thrown; it is skipped for high-impedance H input setups or
                // when no result arrived.
                if (!trafo.MeasParameter.TRMeasureSetup.TRMode.isHighImpHinput && Res != null)
                    CheckTRConnection(CheckConnectionTypeTR.CheckHX, Res, TermPwr);
                ActualParameterTR.MeasureTime = oldTRMeasureTime;
                WRProtect.WRProtect_auto.ExecCommand();
                Thread.Sleep(20);
                DisableTRProtect = false;
            }
            return 0;
        }

        /// <summary>
        /// Energises the earth paths of one side with the earth test voltage; any side other than
        /// 'H' or 'X' throws.
        /// </summary>
        private bool TR_Check_HXEarth_Quick(char side)
        {

            GotResultTR res;
            switch (side)
            {
                case 'H':
                    res = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_H, ChkHXEarth_testvolt, "HP12-", "X-");
                    break;
                case 'X':
                    res = TR_Check_MeasImpQuick(TRMeasureSetup.Imp_L, ChkHXEarth_testvolt, "H-", "XP12-");
                    break;
                default:
                    throw new ArgumentException("H oder X");
            }
            // Connected when the average earth voltage exceeds half the test voltage. Example:
            // with Utest 10 V, Uearth 6 gives true and 4 gives false.
            bool b = res.Uearth_avg > ChkHXEarth_testvolt.Utest_V * 0.5;
            LogMessage($"TR_Check_{side}Earth_Quick({(b ? "Con" : "Uncon")})  Uearth={res.Uearth_avg}  Utest={ChkHXEarth_testvolt.Utest_V} Lim < 50%");
            return b;
        }
    }
}
