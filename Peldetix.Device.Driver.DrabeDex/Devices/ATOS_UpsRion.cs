/*
 * Defines two fixed device commands, each exposed as a shared static instance: one whose reply is
 * parsed into a pair of numbers, and one that reads no reply here.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosUpsmax : mATOSCommand
    {
        public mAtosUpsmax() : base("Upsmax", "wrpsmax")
        {

        }

        public static mAtosUpsmax WR_Ups_max= new mAtosUpsmax();

        public (double comppower_V, double comppower_A) AskResult()
        {
            ExecCmdPara(out var l,50);
            // A reply with fewer than three fields, or whose first field does not repeat the
            // command text, yields a pair of NaN rather than an exception.
            if (l.Length < 3) return (double.NaN, double.NaN);
            if (l[0] != Cmd) return (double.NaN, double.NaN);

            double up;
            double us;
            ParameterHandling.GetValue(l[1], out up);
            ParameterHandling.GetValue(l[2], out us);
            return (up, us);

        }
    }
    public class mAtosUpsclr : mATOSCommand
    {
        public mAtosUpsclr() : base("Upsclr", "wrpsclr")
        {

        }

        public static mAtosUpsclr WR_Ups_clr = new mAtosUpsclr();

    }
}
