/*
 * A voltage test fixed to the 10 Vp range, with the requested voltage capped at 10.
 */
using System;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class TRTestVoltage_10VProtect : TRTestVoltage
    {
        public TRTestVoltage_10VProtect(double Ut_V) : base(Math.Min(10,Ut_V), eVoltageRanges.Range_10Vp)
        {
        }
    }
}
