/*
 * Watches the I12 current tick by tick for a drop below a fraction of its own long-term level,
 * reports that drop as a trigger, and afterwards refines the trigger from the buffered samples.
 * The constructor fixes the thresholds and picks the trigger tests: level-based tests, or fixed
 * ticks in OneScan mode. It calls Clear only when the relative level lies strictly between 0 and
 * 1; otherwise Trigger stays null and FindTrigger does nothing. FindTrigger updates three running
 * averages, steps a state machine and fills the shared Trigger result. It calls back on the HL
 * edge and again once the post-trigger time has passed. CorrectTrigger, FindTriggerLH and
 * CorrectUI12_level100 then reread samples around the stored ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.Lib.Mathematics;
using Peldetix.Device.Driver.Lib.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
  public class DRM_I12
	{
		#region Public Fields

		/// <summary>
		/// Fraction of the slow I12 level that the fast-filtered value must fall below to trigger
		/// HL.
		/// </summary>
		public readonly double Triglevel_HL_rel;
		/// <summary>
		/// Re-arm level, placed between the HL fraction and 1 by the hysteresis factor.
		/// </summary>
		public readonly double Triglevel_LH_rel;
		public readonly double Filter_veryslow;
    public readonly double Filter_recovery;
    public readonly double Filter_fast;
		public TrigStates TrigState;
		public readonly DRM_FastDataBuffer I12_data;
		public readonly DRM_FastDataBuffer U12_data;
    public readonly DRM_FastDataBuffer U21_dataSlow;


    private readonly DRM_Config Config;
    public readonly DRM_TrigI12Result Trigger;
    public DRM_TickRange ValidRange = new DRM_TickRange(false);

    /// <summary>
    /// Number of ticks CorrectTrigger searches before the HL tick, and the step between its slope
    /// fits.
    /// </summary>
    public const int SEARCHRANGE = 2000;
		public const int SEARCH_dT = 10;


    #endregion Public Fields

    #region Private Fields

    /// <summary>
    /// Slow U12 level, stored as ULevel100 when HL fires.
    /// </summary>
    private DC_DynAvg_dbl	u12veryslow_rel = new DC_DynAvg_dbl(1);
		/// <summary>
		/// Fast-filtered I12, the value the level-based trigger tests compare against a limit.
		/// </summary>
		private DC_DynAvg_dbl i12fast_rel = new DC_DynAvg_dbl(1);
		private DC_DynAvg_dbl i12veryslow_rel = new DC_DynAvg_dbl(1);
    /// <summary>
    /// While set, the next sample seeds all three filters instead of averaging into them.
    /// </summary>
    bool First=true;
		#endregion Private Fields
    /// <summary>
    /// Each test receives the current limit and tick; the constructor chooses which form they take.
    /// </summary>
    Func<double, int, bool> TrigLH;
    Func<double, int, bool> TrigHL;

    #region Public Properties

    /// <summary>
    /// Absolute HL floor in raw counts, computed from the configured value on the first sample.
    /// </summary>
    public double Triglevel_HL_abs { get; private set; }

    #endregion Public Properties

    #region Public Constructors

    public DRM_I12(DRM_Config config, DRM_FastDataBuffer i12_data, DRM_FastDataBuffer u12_data,DRM_FastDataBuffer u21DataSlow)
    {
      Config = config;
      this.Filter_fast = (float)(this.Config.DynFilterI12TrigFactor);
      this.Filter_veryslow = 0.000099995;// (g/10khz -> 5s)
      this.Filter_recovery = 0.000999500;// (g/10khz -> 0.5s)

      var t = config.I12_Triglevel_rel;
      if (t > 0 && t < 1)
      {
        Triglevel_HL_rel = config.I12_Triglevel_rel;
        // Example: a level of 0.5 and a factor of 0.2 give 0.2 + 0.8 × 0.5 = 0.6.
        Triglevel_LH_rel = config.I12_TriglevelHist_fac + (1 - config.I12_TriglevelHist_fac) * config.I12_Triglevel_rel;
        Triglevel_HL_abs = 0;
			if (Config.DRM_Mode.ContinuityTest)
			{
				this.Filter_veryslow = 0.000099995;// (g/10khz -> 5s)
			}
			I12_data = i12_data;
        U12_data = u12_data;
        U21_dataSlow = u21DataSlow;
        Trigger = new DRM_TrigI12Result();
        Clear();
      }
      else
      {
        TrigState = TrigStates.Off;
      }
      // OneScan fires HL exactly at the pre-trigger tick and LH 0.2 s later, ignoring the signal.
      if (Config.TriggerType== DRM_Trigger.OneScan) 
      {
				int oneScanHlTick = this.Config.FastBuf_PreTriggerTime.Tick;
				int oneScanLhTick = this.Config.FastBuf_PreTriggerTime.Tick + new DRM_Time(0.2).Tick ;
				TrigHL = (_, tick) => tick == oneScanHlTick;
        TrigLH = (_, tick) => tick == oneScanLhTick;
      }
      else
      {
        TrigLH = (lim, tick) => i12fast_rel.Value > lim;
				// HL also needs the relative limit above the absolute floor, so a near-zero
				// reference level cannot trigger.
				TrigHL = (lim, tick) => i12fast_rel.Value < lim && lim > Triglevel_HL_abs;
			}
    }


    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// Rebuilds the filters with their coefficients, reseeds them on the next sample and restarts
    /// buffer filling.
    /// </summary>
    public void Clear()
    {
      this.i12veryslow_rel = new DC_DynAvg_dbl(this.Filter_veryslow);
      this.u12veryslow_rel = new DC_DynAvg_dbl(this.Filter_veryslow);
      this.i12fast_rel = new DC_DynAvg_dbl(this.Filter_fast);
      First = true;
      this.TrigState = TrigStates.FillBuffer;
    }

    /// <summary>
    /// Arms the HL test directly and reseeds the filters from the next sample.
    /// </summary>
    public void StartMeasure()
    {
      this.TrigState = TrigStates.Wait4trig_HL;
      First = true;
    }

    /// <summary>
    /// Handles ticks From up to, but not including, To; the filters update on every tick whatever
    /// the state.
    /// </summary>
    public void FindTrigger(DRM_TickRange newData, Func<TriggerFoundData, TriggerPostAction> CallTrigger)
    {
      if (Trigger == null)
      {
        return;
      }

      // Tracks the lowest fast-filtered value after the trigger and the tick where it occurred.
      void FindMinimum(int tick)
      {
        if (this.i12fast_rel.Value < this.Trigger.LevelMinimum)
        {
          this.Trigger.TickAtMinimum.Tick = tick;
          this.Trigger.LevelMinimum = (float)this.i12fast_rel.Value;
        }
      }

      for (int tick = newData.From.Tick; tick < newData.To.Tick; tick++)
      {
        float i12 = this.I12_data.GetShort(tick);
        float u12 = this.U12_data.GetShort(tick);
         
        if (First)
        {
          this.i12veryslow_rel.Value = i12;
          this.u12veryslow_rel.Value = u12;
          this.i12fast_rel.Value = i12;
          // Example: an absolute level of 0.5 with a scaling factor of 0.001 gives a floor of 500
          // counts.
          this.Triglevel_HL_abs = this.Config.I12_Triglevel_abs / this.I12_data.ScalingFactor;
          First = false;
        }
        else
        {
          // While filling, the slow filters are averaged with Filter_recovery instead of their
          // construction coefficient.
          if (this.TrigState == TrigStates.FillBuffer)
					{
            this.i12veryslow_rel.Average(i12, Filter_recovery);
            this.u12veryslow_rel.Average(u12, Filter_recovery);
          }
          else
					{
            this.i12veryslow_rel.Average(i12);
            this.u12veryslow_rel.Average(u12);
          }
          this.i12fast_rel.Average(i12);
        }
        switch (this.TrigState)
        {
          case TrigStates.triggered:
            continue;

          case TrigStates.FillBuffer:
            // Leaves FillBuffer on its own only with LoadFABFile, once the pre-trigger time is
            // buffered; otherwise StartMeasure is needed.
            if (this.Config.LoadFABFile && this.I12_data.Idx > this.Config.FastBuf_PreTriggerTime.Tick)
            {
              this.TrigState = TrigStates.Wait4trig_HL;
              continue;
            }
            continue;

          case TrigStates.Wait4trig_HL:
            // Example: a slow level of 1000 counts and an HL fraction of 0.5 give a limit of 500.
            double testLimit = this.i12veryslow_rel.Value * this.Triglevel_HL_rel;
            if (TrigHL(testLimit, tick))
                {
                  DeviceControlDev.GetInstance();
                  Trigger.ILevel100 = (float)this.i12veryslow_rel.Value;
                  Trigger.IScaling = this.I12_data.ScalingFactor;
                  Trigger.ULevel100 = (float)this.u12veryslow_rel.Value;
                  Trigger.UScaling = this.U12_data.ScalingFactor;
                  Trigger.MaxSlope = float.NaN;
                  Trigger.TickAtTriggerHL.Tick = tick;
                  Trigger.TickAtCorner.Tick = tick;
                  // The minimum search starts from the value at the trigger tick.
                  Trigger.LevelMinimum = (float)this.i12fast_rel.Value;
                  CallTrigger?.Invoke(new TriggerFoundData(TriggerSource.I12, TriggerAction.HL, new DRM_Tick(tick), Trigger));
                  // A recording keeps watching for the post-trigger time; a continuity test stops here.
                  TrigState = Config.DRM_Mode.ContinuityTest ? TrigStates.triggered : TrigStates.WaitPostTime;
                  continue;
                }
                continue;
        
        case TrigStates.Wait4trig_LH:
							{
		double testLimit1 = this.i12veryslow_rel.Value * this.Triglevel_LH_rel;
                FindMinimum(tick);
                if (TrigLH(testLimit1, tick))
                {
                  Trigger.TickAtTriggerLH.Tick = tick;
                  this.TrigState = TrigStates.Wait4trig_HL;
                }
                continue;
              }

          case TrigStates.WaitPostTime:
            FindMinimum(tick);
            // Waits for the longer of the fast and slow post-trigger times, counted from the HL
            // tick.
            if (tick > (Trigger.TickAtTriggerHL.Tick + Math.Max(Config.FastBuf_PostTriggerTime.Tick, Config.SlowBuf_PostTriggerTime.Tick)))
            {
              var newTrig =CallTrigger?.Invoke(new TriggerFoundData(TriggerSource.I12, TriggerAction.AfterPost, new DRM_Tick(tick), Trigger));
              if (newTrig != null)
              {
                // Stop ends detection, Restart refills the buffer; any other answer keeps waiting
                // and asks again on the next tick.
                switch (newTrig)
                {
                  case TriggerPostAction.Stop:
                    TrigState = TrigStates.triggered;
                    break;

                  case TriggerPostAction.Restart:
                    TrigState = TrigStates.FillBuffer;
                    break;
                }
              }
            }
            continue;

          default:
            continue;
        }
      }
    }

    /// <summary>
    /// Fits slopes around the HL tick and takes the steepest weighted one as the edge, then
    /// extrapolates back to the 100% level.
    /// </summary>
    public void CorrectTrigger()
		{
      if (Config.TriggerType == DRM_Trigger.OneScan)
			{
        return;
      }
      var p = CalcPoints(Trigger, SEARCHRANGE, SEARCH_dT);
      var mini = p.First();
      foreach (var item in p)
      {
        if (item.slopeWeighted < mini.slopeWeighted)
          mini = item;
      }
      Trigger.TickAtMaxSlope.Tick = mini.x0;
      Trigger.MaxSlope = mini.slope;
      // Example: ILevel100 1000, y0 800, slope −20 gives dX = 200 / −20 = −10, so the corner lies
      // 10 ticks before x0.
      float dX = (Trigger.ILevel100 - mini.y0) / mini.slope;
      // The corner may only move earlier than the fit point.
      dX = Math.Min(0.0f, dX);
      Trigger.TickAtCorner.Tick = mini.x0 + (int)dX;
    }

    /// <summary>
    /// Places LH at the end of the post-trigger span, or at the latest sample below the LH level
    /// between the corner and that end.
    /// </summary>
    public void FindTriggerLH()
		{
      int dT = Math.Max(Config.FastBuf_PostTriggerTime.Tick, Config.SlowBuf_PostTriggerTime.Tick);
      double limit = this.Trigger.ILevel100 * Triglevel_LH_rel;
      if (I12_data.GetShort(Trigger.TickAtCorner.Tick + dT) < limit)
			{
        Trigger.TickAtTriggerLH.Tick = Trigger.TickAtCorner.Tick + dT;
        return;
			}
      var t= Trigger.TickAtCorner.Tick + dT ;
				// If no sample is below the limit, t leaves the loop one tick before the corner.
				while (--t >= Trigger.TickAtCorner.Tick)
				{
					if (I12_data.GetShort(t) < limit)
					{
						break;
					}
				}
			Trigger.TickAtTriggerLH.Tick = t;
		}
    /// <summary>
    /// Replaces the 100% levels with raw averages over a window that ends just before the corner.
    /// </summary>
    public void CorrectUI12_level100(int AvgLen = 200, int GapLen = 100)
		{
			Int64 U = 0;
			Int64 I = 0;
			for (int i = 0; i < AvgLen; i++)
			{
        // With the defaults this covers ticks corner − 300 through corner − 101.
        var end = i + Trigger.TickAtCorner.Tick - AvgLen - GapLen;
				I += I12_data.GetShort(end);
				U += U12_data.GetShort(end);
			}
			Trigger.ILevel100 = ((float)I / (float)AvgLen);
			Trigger.ULevel100 = ((float)U / (float)AvgLen);
		}

		/// <summary>
		/// Slope fits start 20 ticks after the HL tick and step back by ystep until dy ticks before
		/// it. With the constants this gives 202 fits.
		/// </summary>
		public List<I12Analysis> CalcPoints(DRM_TrigI12Result trig, int dy, int ystep)
		{
			int StaticOffset = 20; // sollte vor triggerpoint sein.

			var ret = new List<I12Analysis>();
			var slopecalc = new MeasureSlope(11);
			int HL_Tick = Trigger.TickAtTriggerHL.Tick;
			var value = CopyValues(HL_Tick, dy, StaticOffset);
			// HL_Tick now holds the tick of the first copied sample, so array positions map back
			// to ticks.
			HL_Tick -= (dy + StaticOffset);
			for (int i = -StaticOffset; i < dy; i += ystep)
			{
				var (x0, y0, slope) = slopecalc.CalcSlope(value, dy + StaticOffset - i);
				ret.Add(new I12Analysis(x0 + HL_Tick, y0, slope, trig.ILevel100, -i));
			}
			return ret;
		}
		/// <summary>
		/// Copies dy + 3a samples, from tickAttrigger − dy − a through tickAttrigger + 2a − 1.
		/// </summary>
		short[] CopyValues(int tickAttrigger, int dy, int a)
		{
			int AryLen = dy + a + a + a;

			short[] ret = new short[AryLen];

			for (int i = 0; i < AryLen; i++)
			{
				ret[i] = I12_data.GetShort(tickAttrigger + i - AryLen + a + a);
			}
			return ret;
		}
    #endregion Public Methods

    public class I12Analysis
    {
      #region Public Fields

      public int dx;
      public float y100;
      public int y0;
      public float slope;
      public int x0;

      #endregion Public Fields

      #region Public Properties

      public float yrel => this.y0 / this.y100;

      /// <summary>
      /// Weight is 1 at the 100% level and falls linearly to 0 at 75% of it or at 4/3 of it.
      /// Example: yrel 0.9 gives 1 − 4 × 0.1 = 0.6.
      /// </summary>
      public float FactorWeighting
      {
        get
        {
          float tmp = this.yrel > 1
            ? 1 / this.yrel
            : this.yrel;
          float tmp1 = 1f - tmp;
          float f = 1 - 4 * tmp1;
          return Math.Max(0, f);
        }
      }
      /// <summary>
      /// Fits far from the pre-drop level get weight 0, so CorrectTrigger picks a steep fall close
      /// to that level.
      /// </summary>
      public float slopeWeighted => this.slope * this.FactorWeighting;

      #endregion Public Properties

      #region Public Constructors

      public I12Analysis(int x0,int y0,float slope,float y100,int dx)
      {
        this.x0 = x0;
        this.y0 = y0;
        this.slope = slope;
        this.y100 = y100;
        this.dx = dx;
      }

      #endregion Public Constructors

      #region Public Methods

      public override string ToString()
      {
        return $"x0={this.x0},y0={this.y0},slope={this.slope}";
      }

      #endregion Public Methods
    }
  }
}
