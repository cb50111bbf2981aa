/*
 * Reads the state of the voltage generator's two channels. AktualState runs the wruiset command
 * and parses the returned fields into per-channel voltages and compensation resistance. It marks
 * the result valid only when enough fields came back.
 */
using System.Diagnostics;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Verwaltet den "WinRATIO Voltage Generator Interface". The voltage generator provides two AC voltages - ch1 (H) and ch2 (L)
    /// </summary>
    public class WRUISet : mATOSCommand
    {
        public WRUISet() : base("wruiset", "wruiset")  { }

        public WRUISetStatus AktualState()
        {
            var stat = new WRUISetStatus();
            ExecCmdPara(out string[] list);
            // Uses fields 1 to 8 and skips field 0, so at least nine fields are needed; with
            // fewer, the status stays invalid and all values stay zero.
            if (list.Length > 8)
            {
                // The out arguments write straight into the struct fields inside stat; this works
                // only because H and L are fields, not properties.
                ParameterHandling.GetValueScale(list[1], 0.001, out stat.H.Udu); // channel H [V] *1
                ParameterHandling.GetValueScale(list[2], 0.001, out stat.L.Udu); // channel L [V] *1
                ParameterHandling.GetValueScale(list[3], 0.001, out stat.H.Ups); // channel H [V] *1
                ParameterHandling.GetValueScale(list[4], 0.001, out stat.L.Ups); // channel L [V] *1
                ParameterHandling.GetValueScale(list[5], 0.001, out stat.H.Uout);// channel H [V] *1
                ParameterHandling.GetValueScale(list[6], 0.001, out stat.L.Uout);// channel L [V] *1
                ParameterHandling.GetValueScale(list[7], 0.001, out stat.H.Rcomp);// channel H [Ohm]*0.001
                ParameterHandling.GetValueScale(list[8], 0.001, out stat.L.Rcomp);// channel L [Ohm]*0.001
                stat.Valid = true;
            }
            return stat;
        }

        [DebuggerDisplay("H:{H}, L:{L}")]
        public class WRUISetStatus
        {
            public bool Valid;
            public WRUISetCh H;
            public WRUISetCh L;
        }

        [DebuggerDisplay("Udu={Udu}, Ups={Ups}, Uout={Uout}")]
        public struct WRUISetCh
        {
            public double Udu;
            public double Ups;
            public double Uout;
            public double Rcomp;
        }

        /// <summary>
        /// Shared instance for callers.
        /// </summary>
        public static WRUISet I = new WRUISet();
    }
}
