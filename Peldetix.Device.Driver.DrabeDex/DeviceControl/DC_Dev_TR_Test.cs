/*
 * Holds a fixed, ordered table of test points for a TR device check, each pairing a label with
 * either a text command or an mATOSCommand and a flag for whether to wait. The table starts with a
 * calibration setup and two gain settings sent without waiting. It then steps through the shunt
 * and each gain setting in turn, and each step is followed by an unlabelled step back to
 * Gain_X0___ or Gain_N0___.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public static class DC_Dev_TR_Test
    {

        [System.Diagnostics.DebuggerDisplay("Testpoint={this.Bez},Cmd={this.Cmd},CCmd={this.CCmd}")]
        public class Testpoint
        {
            public string Bez;
            public string Cmd;
            public bool Wait;
            public mATOSCommand CCmd;

            /// <summary>
            /// The text constructor fills Cmd and leaves CCmd null, while the other two fill CCmd
            /// and leave Cmd null, so only one command field is filled per entry. Wait is true
            /// unless the third constructor passes false.
            /// </summary>
            public Testpoint(string Bez, string Cmd)
            {
                this.Bez = Bez;
                this.Cmd = Cmd;
                this.Wait = true;
            }
            public Testpoint(string Bez, mATOSCommand Cmd)
            {
                this.Bez = Bez;
                this.CCmd = Cmd;
                this.Wait = true;
            }
            public Testpoint(string Bez, mATOSCommand Cmd, bool wait)
            {
                this.Bez = Bez;
                this.CCmd = Cmd;
                this.Wait = wait;
            }

            /// <summary>
            /// Entry order is the run order, and an empty label marks the return step that belongs
            /// to the named entry before it.
            /// </summary>
            public static readonly Testpoint[] Table = {
            new Testpoint("init", TRMeasureSetup.Calib, false),

            new Testpoint("", TRGainMode.Gain_X0___, false),  // Gain ab H/A
            new Testpoint("", TRGainMode.Gain_N0___, false),  // Gain ab H/A

            new Testpoint("Shunt", TRGainMode.Gain_X___3),
            new Testpoint("", TRGainMode.Gain_X0___),

            new Testpoint("GainXl", TRGainMode.Gain_X_1__),
            new Testpoint("", TRGainMode.Gain_X0___),

            new Testpoint("GainX2", TRGainMode.Gain_X__2_),
            new Testpoint("", TRGainMode.Gain_X0___),

            new Testpoint("GainHl", TRGainMode.Gain_N_1__),
            new Testpoint("", TRGainMode.Gain_N0___),

            new Testpoint("GainH2", TRGainMode.Gain_N__2_),
            new Testpoint("", TRGainMode.Gain_N0___)
         };



        }
    }


}
