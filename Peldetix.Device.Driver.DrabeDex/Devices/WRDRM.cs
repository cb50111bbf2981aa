/*
 * Builds commands for dynamic-resistance capture. The nested classes request a fast id on a named
 * serial port, set the current-probe range with its sensitivity, and start or stop acquisition on
 * one channel pair with a segment count. Each class sets its caption and command text through the
 * base constructor or Set. Parse reads a segment count back from a space-separated string.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRDRM : mATOSCommand
    {
        public WRDRM() { }

        public class WR_DRM_Id : mATOSCommand
        {
            /// <summary>
            /// The command text is "wfid " followed by the port name exactly as given.
            /// </summary>
            public WR_DRM_Id(string serport) : base("SCI Fast Id", $"wfid {serport}")
            {
            }




        }
        public class DRM_ItRange : mATOSCommand
        {
            public enum ProbeType
            {
                Peldetix_Probe_RCP01 = 0
            }

            private void Set(double ITrange, double sens)
            {
                // For range 20 and sensitivity 20 this sends "wITsetRng, 20,20"; the numbers are
                // formatted in the invariant culture.
                Set("DRM It Range", FormattableString.Invariant($"wITsetRng, {ITrange},{sens}"));
            }
            public DRM_ItRange(double Itrange, double ProbeSensitivity)
            {
                Set(Itrange, ProbeSensitivity);
            }

            public DRM_ItRange(double Itrange, ProbeType probe = ProbeType.Peldetix_Probe_RCP01)
            {
                // Both sensitivities are 20, so every probe type gives 20.
                const double sensitivity_1 = 20;
                const double sensitivity_2 = 20;

                double sens = probe == ProbeType.Peldetix_Probe_RCP01 ? sensitivity_1 : sensitivity_2;

                Set(Itrange, sens);
            }
        }

        public enum xDRMChannel
        {
            Off = 0,
            IacI1U1 = 1,
            IacI1U2 = 2,
            IacI2U1 = 3,
            IacI2U2 = 4
        }
        public class DRM_StartAccquistion : mATOSCommand
        {
            public DRM_StartAccquistion(string ch, int segments)
            {
                // An empty string or "STOP" gives a stop command with the segment count floored at
                // 0; "11" to "22" name the channel pair and keep the segments as passed; any other
                // text throws.
                switch (ch)
                {
                    case "":
                    case "STOP":
                        Set("Stop in", $"wfstop,{Math.Max(0, segments)}");
                        break;
                    case "11":
                        Set("Start 11t", $"wfs11t,{segments}");
                        break;
                    case "12":
                        Set("Start 12t", $"wfs12t,{segments}");
                        break;
                    case "21":
                        Set("Start 21t", $"wfs21t,{segments}");
                        break;
                    case "22":
                        Set("Start 22t", $"wfs22t,{segments}");
                        break;
                    default: throw new ArgumentOutOfRangeException(nameof(ch), ch, null);
                }

            }

            /// <summary> Parse the value that would be sent from command DRM_StartAccquistion back into its two tupels </summary>
            public static (bool, int) Parse(string s)
            {
                // Returns true with the count only when a second space-separated token exists and
                // parses as an integer; otherwise it returns (false, 0).
                string[] Tokens = s.Split(' '); // Start 11t 6
                if (Tokens.Length > 1 &&
                    int.TryParse(Tokens[1], out int segs))
                {
                    return (true, segs);
                }
                return (false, 0);
            }

            /// <summary>
            /// A shared stop command with zero segments, "wfstop,0".
            /// </summary>
            public static DRM_StartAccquistion Off = new DRM_StartAccquistion("STOP", 0);

        }

    }
}
