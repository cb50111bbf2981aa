/*
 * Four shared read-only instances form a fixed set of choices, each passing an eight-character
 * caption and a command string to the mATOSCommand base.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRUUAutoInvert : mATOSCommand
    {
        public WRUUAutoInvert(String Caption, string cmd) : base(Caption, cmd)
        {
        }

        /// <summary>
        /// Across the four instances the mPMAuFi argument runs from 0 to 3, and the filtered
        /// variants take 2 and 3.
        /// </summary>
        public static readonly WRUUAutoInvert PM_AutoInv_Off = new WRUUAutoInvert("PM ==   ", "mPMAuFi 0");

        public static readonly WRUUAutoInvert PM_AutoInv_On = new WRUUAutoInvert("PM X=   ", "mPMAuFi 1");

        public static readonly WRUUAutoInvert PM_AutoInv_Off_Filt = new WRUUAutoInvert("PM == Fi", "mPMAuFi 2");

        public static readonly WRUUAutoInvert PM_AutoInv_On_Filt = new WRUUAutoInvert("PM X= Fi", "mPMAuFi 3");
    }
}
