/*
 * Declares a fixed set of shared command instances, each built once during type initialization, so
 * every caller refers to the same object for a given device command.
 */
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRMP : mATOSCommand
    {
        /// <summary>
        /// Takes the readable caption first and the device text second, and hands both unchanged to
        /// the base command type in that order.
        /// </summary>
        public WRMP(string Caption, string cmd) : base(Caption, cmd)
        {
        }

        public static WRMP WRMP_Stop = new WRMP("MP Stop", "wmpstop");
        public static WRMP WRMP_Start = new WRMP("MP Start", "wmpstart");
        public static WRMP WRMP_Vref_Cal = new WRMP("MP Cal Vref", "wmpcalp");
        public static WRMP WRMP_Vref_check = new WRMP("MP Cal Vref check", "wmpcalpc");
        public static WRMP WRMP_Zero_Cal = new WRMP("MP Cal Zero", "wmpcalz");
        public static WRMP WRMP_Zero_Check = new WRMP("MP Cal Zero", "wmpcalzc");
        public static WRMP WRMP_Test_Gnd = new WRMP("MP Test Zero ", "wmptstgnd");
        public static WRMP WRMP_Test_Vref = new WRMP("MP Test Vref", "wmptstref");
        public static WRMP WRMP_Test_Vref_r = new WRMP("MP Test Vref recal", "wmptstrefc");
    }
}
