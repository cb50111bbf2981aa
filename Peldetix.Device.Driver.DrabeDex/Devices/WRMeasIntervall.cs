/*
 * Sets how often the device reports resistance readings. The interval is clamped to 50–1000 ms,
 * rounded down to a multiple of 10, stored in RX_ReportRate and sent as "wrseli,<ms>" with the
 * caption "<ms>ms". Zero stops reporting.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;
using System;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class WRMeasIntervall : mATOSCommand
    {
        public static WRMeasIntervall WRMeasInterval_stop = new(0);

        public int RX_ReportRate { get; private set; }

        public WRMeasIntervall(int intervall_ms)
        {
            SetIntervall(intervall_ms);
        }

        public WRMeasIntervall(string intervall, bool ThrowExceptions)
        {
            intervall = intervall.Replace("ms", "");
            // Text with "ms" is accepted, and 0 stops reporting. Values from 50 to 1000 are
            // applied; other integers call nothing and raise no exception. Only non-numeric text
            // throws, and only when ThrowExceptions is true.
            if (int.TryParse(intervall, out int value))
            {
                if (value == 0)
                {
                    SetIntervall(0);
                    return;
                }
                else if (value is >= 50 and <= 1000)
                    SetIntervall(value);
            }
            else
            {
                if (ThrowExceptions)
                {
                    throw new ArgumentException("Intervall out of range");
                }
            }
        }

        /// <summary>
        /// Hides the base method with new rather than overriding it, so calls through a base
        /// reference go straight to the base; this one only forwards.
        /// </summary>
        public new RYI_Responds ExecCommand()
        {
            return base.ExecCommand();
        }


        private void SetIntervall(int intervall_ms)
        {
            if (intervall_ms > 0)
            {
                intervall_ms = Math.Max(50, Math.Min(1000, intervall_ms));
                // Examples: 1234 clamps to 1000; 57 becomes 50 after integer division; 20 is
                // raised to 50.
                RX_ReportRate = intervall_ms / 10 * 10;
            }
            // For zero or negatives RX_ReportRate keeps its earlier value, 0 on a new instance, so
            // the command becomes "wrseli,0".
            Set($"{RX_ReportRate}ms", $"wrseli,{RX_ReportRate}");
        }

    }
}
