/*
 * Runs a transformer self-test over six gain settings, each checked twice: once as wideband noise
 * in dB and once as offset relative to range. Every test point stores an ExecuteTest delegate that
 * sets the N and X gain modes, sends the "Noise" command and parses four semicolon-separated
 * values from the reply. Offset points pass when both offsets are under their limit, and noise
 * points only report their values.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public class SelfTest_ACNoise : SelfTestTR
{
    public SelfTest_ACNoise() : base(eSelfTest.TRTest_ACNoise, "TR AC Noise", "")
    {
        // Each entry takes a gain index 0 to 5 to select gain modes and reference, the Ofs flag to
        // choose the offset check, and a limit.
        Table = new TestPunktTR[]
        {
            new TestPunktAC_Noise("ACNoise 00 ", "Wideband 00", 0, false, -72),
            new TestPunktAC_Noise("ACNoise 11 ", "Wideband 11", 1, false, -70),
            new TestPunktAC_Noise("ACNoise 22 ", "Wideband 22", 2, false, -60),
            new TestPunktAC_Noise("ACNoise 33 ", "Wideband 33", 3, false, -52),
            new TestPunktAC_Noise("ACNoise 44 ", "Wideband 44", 4, false, -41),
            new TestPunktAC_Noise("ACNoise 55 ", "Wideband 55", 5, false, -25),
            new TestPunktAC_Noise("ACOffset 00 ", "Offset 00 ", 0, true, 0.02),
            new TestPunktAC_Noise("ACOffset 11 ", "Offset 11 ", 1, true, 0.02),
            new TestPunktAC_Noise("ACOffset 22 ", "Offset 22 ", 2, true, 0.02),
            new TestPunktAC_Noise("ACOffset 33 ", "Offset 33 ", 3, true, 0.02),
            new TestPunktAC_Noise("ACOffset 44 ", "Offset 44 ", 4, true, 0.02),
            new TestPunktAC_Noise("ACOffset 55 ", "Offset 55 ", 5, true, 0.04)
        };
    }

    private class TestPunktAC_Noise : TestPunktTRProc
    {
        /// <summary>
        /// Per-gain reference values; a noise reading equal to its reference gives 0 dB.
        /// </summary>
        private const double V0 = 625000;
        private const double V1 = 625000;
        private const double V2 = 605000;
        private const double V3 = 625000;
        private const double V4 = 625000;
        private const double V5 = 550000;

        /// <summary>
        /// A gain index outside 0 to 5 throws ArgumentOutOfRangeException when the table is built,
        /// not when the test runs.
        /// </summary>
        public TestPunktAC_Noise(string bez, string Caption, int gain, bool Ofs, double lim) : base(bez, Caption)
        {
            (TRGainModeN Gainn, TRGainModeX Gainx, double factor) = gain switch
            {
                0 => (TRGainMode.Gain_N0___, TRGainMode.Gain_X0___, V0),
                1 => (TRGainMode.Gain_N_1__, TRGainMode.Gain_X_1__, V1),
                2 => (TRGainMode.Gain_N__2_, TRGainMode.Gain_X__2_, V2),
                3 => (TRGainMode.Gain_N___3, TRGainMode.Gain_X___3, V3),
                4 => (TRGainMode.Gain_N___4, TRGainMode.Gain_X___4, V4),
                5 => (TRGainMode.Gain_N___5, TRGainMode.Gain_X___5, V5),
                _ => throw new ArgumentOutOfRangeException(nameof(gain))
            };
            ExecuteTest = dc =>
            {
                Gainn.ExecCommand();
                Gainx.ExecCommand();
                // The code waits 50 ms between switching both gains and triggering the
                // measurement.
                Thread.Sleep(50);
                new mATOSCommand("Noise", "tws").ExecCmdPara(out var resTrigger, 800);
                Thread.Sleep(20);
                // Discards whatever is still in the serial input after the reply, so it is not
                // read as part of a later command's answer.
                DeviceControlDev.GetInstance()._Drv.SerPort.ReadExisting();
                // The second reply element must hold at least four fields; fewer makes the
                // indexing below throw.
                var resCalc = resTrigger[1].Split(';');
                ParameterHandling.GetValue(resCalc[0], out double Un1);
                ParameterHandling.GetValue(resCalc[1], out double Un2);
                ParameterHandling.GetValue(resCalc[2], out double Un3);
                ParameterHandling.GetValue(resCalc[3], out double Un4);
                if (Ofs)
                {
                    // The first two values are offsets and divided by 5000000 give a fraction of
                    // range; Un1 = 50000 gives 0.01, shown as 1.00 %, which passes a 0.02 limit.
                    var u1 = Un1 / 5000000;
                    var u2 = Un2 / 5000000;
                    strResult = ToString($"u1ofs= {u1:P2} Rng  u2ofs= {u2:P2} Rng");
                    Pass = Math.Abs(u1) < lim && Math.Abs(u2) < lim;
                }
                else
                {
                    // The third and fourth values are noise; Un3 = 62500 against 625000 gives 20 ×
                    // log10(0.1) = -20 dB.
                    var u1 = 20 * Math.Log10(Un3 / factor);
                    var u2 = 20 * Math.Log10(Un4 / factor);
                    strResult = ToString($"u1noise= {u1,5:F0} dB  u2noise={u2,5:F0} dB ");
                    // A null Pass leaves noise points with no pass or fail verdict.
                    Pass = null;
                }

                SendInfo();
            };
        }
    }
}
