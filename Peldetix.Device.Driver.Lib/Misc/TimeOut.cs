using System;

namespace Peldetix.Device.Driver.Lib.Misc
{
    /// <summary>
    /// A time limit that starts when the object is made: IsEnd once the given milliseconds have passed.
    /// </summary>
    public class TimeOut
    {
        private readonly long End;

        public TimeOut(int ms)
        {
            End = Environment.TickCount64 + ms;
        }

        public bool IsEnd => Environment.TickCount64 >= End;

        public bool IsNotEnd => !IsEnd;
    }

    /// <summary>
    /// Clock for work that runs every n milliseconds inside a faster loop: IsTakt is true once per period.
    /// </summary>
    public class TimerTakt
    {
        private readonly int Period;
        private long Next;

        public TimerTakt(int ms)
        {
            Period = ms;
            Next = Environment.TickCount64;
        }

        public bool IsTakt()
        {
            var now = Environment.TickCount64;
            if (now < Next) return false;
            Next = now + Period;
            return true;
        }
    }

    /// <summary>
    /// Holds back a request until the given milliseconds have passed since the last one let through.
    /// </summary>
    public class LockOutTime
    {
        private long Last = long.MinValue / 2;

        public bool IsLocked(int ms)
        {
            var now = Environment.TickCount64;
            if (now - Last < ms) return true;
            Last = now;
            return false;
        }
    }

    /// <summary>
    /// Counts consecutive communication errors. Error is set once at least MaxErrors have come in
    /// a row and the first of them lies MinTime ms back; ResetError (a good answer) clears it.
    /// The action is called with the new state each time Error changes.
    /// </summary>
    public class ErrorCounter
    {
        private readonly int MaxErrors;
        private readonly int MinTime;
        private readonly Action<bool> OnChange;

        private int Count;
        private long FirstError;

        public bool Error { get; private set; }

        public ErrorCounter(int maxErrors, int minTime_ms, Action<bool> onChange)
        {
            MaxErrors = maxErrors;
            MinTime = minTime_ms;
            OnChange = onChange;
        }

        public void IncError()
        {
            var now = Environment.TickCount64;
            if (Count++ == 0) FirstError = now;
            if (!Error && Count >= MaxErrors && now - FirstError >= MinTime)
            {
                Error = true;
                OnChange?.Invoke(true);
            }
        }

        public void ResetError()
        {
            Count = 0;
            if (Error)
            {
                Error = false;
                OnChange?.Invoke(false);
            }
        }
    }

    /// <summary>
    /// A flag that is read once: isSet returns true after Set and clears it.
    /// </summary>
    public class OneTimeFlag
    {
        private bool Flag;

        public void Set() => Flag = true;

        public bool isSet
        {
            get
            {
                var f = Flag;
                Flag = false;
                return f;
            }
        }
    }

    /// <summary>
    /// A device command with its display caption.
    /// </summary>
    public interface ICaption
    {
        string Caption { get; }

        string Cmd { get; }
    }

    public static class DelayHelper
    {
        /// <summary>
        /// Busy-waits the given microseconds (too short for Thread.Sleep).
        /// </summary>
        public static void MicrosecondsDelay(int us)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var ticks = us * System.Diagnostics.Stopwatch.Frequency / 1_000_000;
            while (sw.ElapsedTicks < ticks)
            {
                System.Threading.Thread.SpinWait(10);
            }
        }
    }
}
