/*
 * Turns prefixed names into a sequence of sub-commands: "S:" sets a relay by name, "R:" releases
 * it, and "W:" pauses for a number of milliseconds. Running the composite executes the steps in
 * list order and reports failure if any step failed.
 */
using System;
using System.Collections.Generic;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRRelByName : mATOSCommand
    {
        public readonly List<mATOSCommand> Cmds;
        public WRRelByName(params string[] rels_name) : base("mRelLRel")
        {
            Cmds = new List<mATOSCommand>();
            foreach (string s in rels_name)
            {
                // Replace removes every occurrence of the prefix and the rest is upper-cased, so
                // "S:k1" sends "mRelLSet K1". A name with any other prefix throws
                // ArgumentOutOfRangeException.
                if (s.StartsWith("S:")) Cmds.Add(new mATOSCommand("Rel " + s, "mRelLSet " + s.Replace("S:", "").ToUpper()));
                else if (s.StartsWith("R:")) Cmds.Add(new mATOSCommand("Rel " + s, "mRelLRel " + s.Replace("R:", "").ToUpper()));
                else if (s.StartsWith("W:")) Cmds.Add(new mATOSWait(Convert.ToInt32(s.Replace("W:", ""))));
                else throw new ArgumentOutOfRangeException();
            }

        }

        public override RYI_Responds ExecCommand()
        {
            bool bError = false;

            foreach (mATOSCommand cmd in Cmds)
            {
                // A failed step does not stop the loop, so later relays and waits still run before
                // the combined result is returned.
                bError |=   cmd.ExecCommand().IsNotOk();

            }
            if (bError)
                return RYI_Responds.cRYI_Fail;
            return RYI_Responds.cRYI_Ok;
        }
    }

    public class mATOSWait : mATOSCommand
    {
        private readonly int Wait_ms;

        public mATOSWait(int wait_ms) : base($"Wait {wait_ms}ms")
        {
            Wait_ms = wait_ms;
        }

        public override RYI_Responds ExecCommand()
        {
            // Blocks the calling thread for the whole wait.
            System.Threading.Thread.Sleep(Wait_ms);
            return RYI_Responds.cRYI_Ok;
        }
    }
}
