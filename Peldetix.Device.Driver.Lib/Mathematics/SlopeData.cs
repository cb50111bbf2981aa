/*
 * Keeps a bounded history of readings with the newest first and judges from its least-squares
 * slope whether the reading has settled. SlopeData stores the values and passes them to
 * MeasureSlope_dbl.Calc_Avg_Slope. SlopeChecker turns slope and average into a quality number and
 * runs a hysteresis counter. SlopeController feeds each new reading to both and moves from Waiting
 * to Show once stable, setting a one-time flag. The checker's counter is not touched by
 * SlopeController.Clear.
 */
using Peldetix.Device.Driver.Lib.Extensions.Color;
using Peldetix.Device.Driver.Lib.Misc;
using System.Diagnostics;

namespace Peldetix.Device.Driver.Lib.Mathematics
{
    public class SlopeData
    {
        private int _size;
        public int Size
        {
            get => this._size;
            set
            {
                // Size is at least 1. The constructor raises it to at least 3, the minimum count
                // for which Calc_Avg_Slope returns a result.
                this._size = Math.Max(value, 1);
            }
        }
        /// <summary>
        /// Index 0 holds the newest value and the last index the oldest, because Add inserts at the
        /// front and eviction removes from the end.
        /// </summary>
        public readonly List<double> Values = new List<double>(200);

        public SlopeData(int size)
        {
            this.Size = Math.Max(3, size);
        }

        public bool isFull
        {
            [DebuggerStepThrough]
            get => this.Values.Count >= this.Size;
        }

        [DebuggerStepThrough]
        public void Clear() => this.Values.Clear();

        [DebuggerStepThrough]
        public void Trim()
        {
            // Evicts oldest values until the count is below Size, so one insert afterwards leaves
            // at most Size values.
            while (this.isFull)
                this.Values.RemoveAt(this.Values.Count - 1);
        }

        public void RemoveOldest()
        {
            if (this.Values.Count > 0)
                this.Values.RemoveAt(this.Values.Count - 1);
        }

        public void Add(double newVal, bool SkipRising = false)
        {
            if (Double.IsNaN(newVal)) return;
            Trim();
            // With exactly one stored value, a new value more than 5% above it replaces it. A
            // stored 100 followed by 106 restarts the history at 106, while 105 keeps both.
            if (SkipRising && (Values.Count == 1) && (newVal > (Values[0] * 1.05)))
                this.Values.RemoveAt(0);
            this.Values.Insert(0, newVal);
        }
        public void Add(double newVal, int MaxLen)
        {
            if (Double.IsNaN(newVal)) return;
            // Evicts oldest values until the count is below the smaller of MaxLen and Size. A
            // MaxLen of 0 or less empties the list, so only the new value remains.
            while (this.Values.Count > 0 && this.Values.Count >= Math.Min(MaxLen, Size))
                RemoveOldest();
            this.Values.Insert(0, newVal);
        }

        /// <summary>
        /// Because the newest value is at index 0, a positive slope means the readings are falling.
        /// When the count is even, the newest value is left out of the window.
        /// </summary>
        public (double avg, double slope, int num) CalcSlope() => MeasureSlope_dbl.Calc_Avg_Slope(this.Values);
    }

    public class SlopeChecker
    {
        private double _limitabs;
        public double LimitAbs
        {
            get => this._limitabs;
            private set
            {
                this._limitabs = value;
            }
        }
        private double _limitrel;
        public double LimitRel
        {
            get => this._limitrel;
            private set
            {
                this._limitrel = value;
            }
        }
        public double Qual_sigma { get; private set; }
        public double Qual_2sigma { get; private set; }
        public string Caption;

        /// <summary>
        /// Hysteresis counter that rises by one per stable sample up to Cnt_Pos and falls by one
        /// per unstable sample down to Cnt_Neg. Starting at −10, it takes 11 consecutive stable
        /// samples to become positive.
        /// </summary>
        public int Counter = -10;
        public int Cnt_Pos = 5;
        public int Cnt_Neg = -10;

        public SlopeChecker(double limitabs, double limitrel)
        {
            this.SetLimits(limitabs, limitrel);
        }

        public void SetLimits(double limitabs, double limitrel)
        {
            this.LimitAbs = limitabs;
            this.LimitRel = limitrel;
            // LimitRel 0.001 gives Qual_sigma 3 and Qual_2sigma 3.3.
            this.Qual_sigma = Math.Abs(Math.Log10(this.LimitRel));
            this.Qual_2sigma = this.Qual_sigma + 0.3;
        }

        public double calcQual(SlopeData sm, string Ch)
        {
            var (avg, slope, NP) = sm.CalcSlope();
            if (double.IsNaN(this.LimitRel)) return 0;
            // The slope times (NP−1) is the change across the whole window. The absolute and
            // relative ratios are each clipped to ±9.9, and the smaller magnitude is returned.
            // Example: slope 0.01 and NP 11 give a change of 0.1; with LimitAbs 0.5 that is 0.2,
            // and with avg 20 and LimitRel 0.001 it is 5; the result is 0.2.
            double time_period = slope * (NP - 1);
            double qual_abs = Math.Max(-9.9, Math.Min(9.9, time_period / this.LimitAbs));
            double qual_rel = Math.Max(-9.9, Math.Min(9.9, time_period / avg)) / LimitRel;
            return Math.Min(9.9, Math.Min(Math.Abs(qual_abs), Math.Abs(qual_rel)));
        }

        public bool isStable(SlopeData sm, string Ch)
        {
            // A sample counts as stable below quality 1.1. The method reports true only when the
            // counter is positive and the history is full.
            bool StableNow = Math.Abs(this.calcQual(sm, Ch)) < 1.1;
            this.Counter = StableNow ? Math.Min(Cnt_Pos, Counter + 1) : Math.Max(Cnt_Neg, Counter - 1);
            return ((Counter > 0) && sm.isFull);
        }

        public Extension.eQualityColor CheckStability(SlopeData sm, string Ch)
        {
            var Qual = Extension.QualityColor(Math.Abs(this.calcQual(sm, Ch)));
            switch (Qual)
            {
                // Green is shown as Orange until the history is full.
                case Extension.eQualityColor.Green: return sm.isFull ? Extension.eQualityColor.Green : Extension.eQualityColor.Orange;
                default: return Qual;
            }
        }
    }

    public class SlopeController : SlopeData
    {
        public readonly SlopeChecker SlC;
        public enum MonitorState { Waiting, Show }
        private MonitorState _state;
        public MonitorState State
        {
            get => this._state;

            set
            {
                // Repeat assignments return early, so StateChangedShow is set only on the change
                // into Show.
                if (this._state == value) return;
                this._state = value;
                if (value == MonitorState.Show)
                    this.StateChangedShow.Set();
            }
        }

        public OneTimeFlag StateChangedShow = new OneTimeFlag();

        public SlopeController(int size, SlopeChecker slc) : base(size)
        {
            this.SlC = slc;
            // The Waiting assignment changes nothing, since Waiting is the enum's default value.
            this.State = MonitorState.Waiting;
        }

        /// <summary>
        /// This Clear hides the base method, so calling Clear through a SlopeData reference skips
        /// the state reset.
        /// </summary>
        public new void Clear()
        {
            this.State = MonitorState.Waiting;
            base.Clear();
        }

        public void Add(double newVal, bool SkipRising, string Ch)
        {
            this.Add(newVal, SkipRising);
            // Stability is checked after every sample. This only ever moves the state to Show;
            // only Clear returns it to Waiting.
            if (this.SlC.isStable(this, Ch)) this.State = MonitorState.Show;
        }

        public bool isShowSet => this.StateChangedShow.isSet;

        public bool isShow => this.State == MonitorState.Show;
    }
}
