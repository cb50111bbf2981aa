/*
 * Paces a loop to a fixed block time. It sleeps until the next scheduled tick count, then moves
 * the schedule on by one block. The next target grows from the previous target, not from the
 * wake-up time, so delays do not build up.
 */
using System;
using System.IO.Ports;
using System.Runtime;
using System.Threading;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    internal class DRM_SyncToRealTime
    {
        private readonly int Time4Block_ticks;
        private int NextBlock_Ticks;

        public DRM_SyncToRealTime(int time4Block_ms)
        {
            NextBlock_Ticks = Environment.TickCount;
            // The block time is limited to 0–1000 ms.
            Time4Block_ticks = Math.Min(1000, Math.Max(0,time4Block_ms));
        }

        public void SyncWait()
        {
            int Delay_Ticks = NextBlock_Ticks - Environment.TickCount;

            // When already late there is no sleep, and the schedule still moves by only one block,
            // so later calls run without waiting until the loop has caught up.
            if (Delay_Ticks > 0)
            {
                Thread.Sleep(Delay_Ticks);
            }

            NextBlock_Ticks += Time4Block_ticks;
        }
    }
}
