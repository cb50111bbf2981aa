/*
 * Records which side's tap changer is active and the active and passive tap positions. Negative
 * taps are clamped to 0, and the result is passed to Set as text like "Prim:3/(1)".
 */
using System;
using System.Linq;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosTapChanger : mATOSCommand
    {
        public enum eActivTap
        {
            Prim,
            Sec
        }

        public int TapActive;
        public int TapPassive;
        public eActivTap ActiveTC;

        public mAtosTapChanger() : this(eActivTap.Prim, 0, 0)
        { }

        public mAtosTapChanger(eActivTap active, int ActiveTap = 0, int PassiveTap = 0)
        {
            ActiveTC = active;
            TapActive = Math.Max(0, ActiveTap);
            TapPassive = Math.Max(0, PassiveTap);
            Set($"{ActiveTC}:{TapActive}/({TapPassive})");
        }
    }
}
