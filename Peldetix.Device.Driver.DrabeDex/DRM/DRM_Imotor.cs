/*
 * Turns raw fast-buffer samples into one set of motor-current, I12 and U12 statistics per line
 * period and stores them in the slow buffer. It also finds when the motor current starts and
 * stops. DRM_MotorFrequency maps period numbers to tick ranges at 10 kHz. DRM_Imotor.CalcValues
 * walks whole periods through an incoming tick range, advancing Period, and hands each result to
 * FindTrigger. FindTrigger's state machine waits for LH, accumulates per-period values until HL,
 * averages them into the shared Trigger result and then waits out the post-trigger time.
 */
using Peldetix.Device.Driver.Lib;
using System;
using System.IO;
using System.Linq;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
  public class DRM_MotorFrequency
  {
    public bool isMotorDC { get; private set; }
    public readonly double FastSamplingRate = 10000;
    public readonly double FastSamplingTime = 0.0001;
    public readonly double Frequency_Hz;
    public readonly double Period_s;

    public DRM_MotorFrequency(double frequency_Hz)
    {
      // Only 0, 50 and 60 are accepted; 0 marks a DC motor but keeps a 50 Hz period grid.
      Frequency_Hz = frequency_Hz switch
      {
        0 => 50,
        50 => 50,
        60 => 60,
        _ => throw new ArgumentException("Nur 0,50,60 werden Unterstützt"),
      };
      isMotorDC = frequency_Hz == 0;
      Period_s = 1 / Frequency_Hz;
    }

    public int GetStartTickAtPeriode(int Period)
    {
      if (Period < 0)
      {
        return 0;
      }
      // Example: at 50 Hz period 3 starts at tick 600; at 60 Hz period 1 starts at tick 166
      // (truncated from 166.67).
      return (int)(Period * FastSamplingRate / Frequency_Hz); // (SamplingRate/Frequency_Hz) ist die anzahl Ticks/Periode
    }
    public DRM_TickRange GetTickRange(int Period)
    {
      // Example: period 0 at 50 Hz covers ticks 0 through 199.
      return new DRM_TickRange(GetStartTickAtPeriode(Period), GetStartTickAtPeriode(Period + 1) - 1);
    }

    public int NumOfPeriods(double RecordTime_s)
    {
      // Partial periods round up. Example: 0.25 s at 50 Hz gives 12.5 and so 13.
      var x = Math.Ceiling((RecordTime_s) * (Frequency_Hz));
      return (int)x;
    }
    public double Time_s(int? Period)
    {
      if (Period == null)
      {
        return 0;
      }
      // A null period yields 0 s; otherwise the time is rounded to 4 decimals.
      return Math.Round((int)Period * Period_s, 4);
    }
    public override string ToString() => $"{Frequency_Hz:F1}";

    public double MotorFreqency => isMotorDC ? 0.0 : Frequency_Hz;
  }

  public class DRM_Imotor
  {
    #region Public Fields

    public DRM_SlowDataBuffers SlowBuffer;
    /// <summary>
    /// Index of the next period CalcValues will compute; reset by Clear.
    /// </summary>
    public int Period;

    #endregion Public Fields

    #region Private Fields

    private readonly DRM_Config Config;
    public DRM_MotorFrequency LineFreq;
    /// <summary>
    /// Both tests take a slow-buffer index and are chosen in the constructor.
    /// </summary>
    private readonly Func<int, bool> TrigLH;
    private readonly Func<int, bool> TrigHL;
    private TrigStates TrigState;

    #endregion Private Fields

    #region Public Properties

    public int Length => this.SlowBuffer.Lenght;

    #endregion Public Properties

    #region Protected Properties

    private bool isMotorAC => !LineFreq.isMotorDC;

    #endregion Protected Properties

    /// <summary>
    /// AC motors are judged on the Imo_rav buffer, DC motors on Imo_avg.
    /// </summary>
    public DRM_SlowDataBuffer_flt UsedImotor => isMotorAC ? SlowBuffer.Imo_rav : SlowBuffer.Imo_avg;
    public DRM_TickRange ValidRange = new DRM_TickRange(false);
    private readonly DRM_TrigImotorResult Trigger = new DRM_TrigImotorResult();

    #region Public Constructors

    public DRM_Imotor(DRM_Config config)
    {
      Config = config;
      LineFreq = config.LineFrequencyMotor;
      SlowBuffer = new DRM_SlowDataBuffers(config, config.SlowBufferRecordtime);

      Period = 0;
      if (Config.TriggerType == DRM_Trigger.OneScan)
      {
        // Example at 50 Hz: 0.4 s of pre-trigger gives LH at period 25; a 1 s fast record then
        // puts HL at period 75.
        var oneScanLhPeriod = this.LineFreq.NumOfPeriods(Config.SlowBuf_PreTriggerTime.sec +0.1);

        var oneScanHlPeriod = this.LineFreq.NumOfPeriods(Config.FastBufferRecordtime.sec) + oneScanLhPeriod ;
        TrigLH = (idx) => SlowBuffer.Period.Idx == oneScanLhPeriod;
        TrigHL = (idx) => SlowBuffer.Period.Idx == oneScanHlPeriod;
      }
      else
      {
        // Outside OneScan, LH and HL compare this period's current with the same configured level
        // in amperes.
        TrigLH = (idx) => UsedImotor.GetValue(idx) > Config.Imotor_Triglevel_A;
        TrigHL = (idx) => UsedImotor.GetValue(idx) < Config.Imotor_Triglevel_A;
      }
    }


    #endregion Public Constructors

    #region Public Methods

    public void Clear()
    {
      SlowBuffer.Clear();
      Period = 0;
      TrigState = TrigStates.FillBuffer;
    }

    public void StartMeasure()
    {
      // Starts looking for the rising edge directly, skipping the buffer-filling state.
      this.TrigState = TrigStates.Wait4trig_LH;
    }
    public void HoldMeasure()
    {
      this.TrigState = TrigStates.FillBuffer;
    }

    public void WriteCSV(StreamWriter st,DRM_TickRange range)
    {
      SlowBuffer.WriteCSV(st, range, SlowBuffer.CSVFields_RawExport(SlowBuffer.CSVFields));
    }

    /// <summary>
    /// Only periods ending at or before range.To are computed; a partial one is retried on the next
    /// call, since Period is not advanced. Returns the union of the handled periods, or an empty
    /// range if none fit.
    /// </summary>
    public DRM_TickRange CalcValues(DRM_FastDataBuffers data, DRM_TickRange range, DRM_MotorFrequency freq, Action<int> NewPeriod, Func<TriggerFoundData, TriggerPostAction> findTrigger)
    {
      DRM_TickRange done = new DRM_TickRange(false);
      while (true)
      {
        var prange = freq.GetTickRange(Period);
        if (prange.To > range.To)
        {
          break;
        }
        done.OR(prange);
        double p = prange.Length.Tick;
        // Example: scaling 0.01 and 200 ticks give f = 0.00005, so a raw sum of 40000 becomes a
        // mean of 2.
        var f = data.Imo.ScalingFactor / p;
        var (s, s2, s0) = data.Imo.Sums(prange);
        // On the first period the mean sets the motor offset, and the sums are read again after
        // that.
        if ((Config.AutoOffset) && (Period == 0))
        {
          DRM_Handler.SetImotor_Offset(s * f);
          (s, s2, s0) = data.Imo.Sums(prange);
        }
        // rms is still in raw counts here; AddNewData receives it multiplied by the scaling
        // factor.
        var rms = Math.Sqrt(s2 / (p));
        DRM_MinMax_int mmimo = data.Imo.MinMax(prange);
        DRM_MinMax_int mmi12 = data.I12.MinMax(prange);
        DRM_MinMax_int mmu12 = data.U12.MinMax(prange);

        // The last argument flags the period when the Imo min/max check reports clipping at 32000.
        SlowBuffer.AddNewData(Period, prange, data.Imo.ScalingFactor * rms, f * s, f * s0 * 1.11,
             data.Imo.ScalingFactor * mmimo.Min,
             data.Imo.ScalingFactor * mmimo.Max,
             data.I12.ScalingFactor * data.I12.Avg(prange),
             data.I12.ScalingFactor * mmi12.Min,
             data.I12.ScalingFactor * mmi12.Max,
             data.U12.ScalingFactor * data.U12.Avg(prange),
             data.U12.ScalingFactor * mmu12.Min,
             data.U12.ScalingFactor * mmu12.Max,
             mmimo.isClipping(32000) ? 1 : 0);
        // The callback receives the slow-buffer index of the result just added.
        NewPeriod(SlowBuffer.IdxLastResult);
        if (Config.DRM_Mode.Imotor)
        {
          // Runs before Period++, so in FindTrigger Period is still this period's number.
          FindTrigger(prange, SlowBuffer.IdxLastResult, findTrigger);
        }
        Period++;
      }
      return done;
    }

    public void FindTrigger(DRM_TickRange newData, int idxLastResult,
          Func<TriggerFoundData, TriggerPostAction> CallTrigger)
    {
      if (Trigger == null)
      {
        return;
      }
      var range = SlowBuffer.TickRange.GetTickRange(idxLastResult);
      switch (this.TrigState)
      {
        case TrigStates.FillBuffer:

          // Example: 0.5 s of pre-trigger at a 0.02 s period means leaving FillBuffer after result
          // 25.
          if (Config.LoadFABFile && idxLastResult > (Config.SlowBuf_PreTriggerTime.sec / Config.LineFrequencyMotor.Period_s))
          {
            TrigState = TrigStates.Wait4trig_LH;
            return;
          }
          return;

        case TrigStates.Wait4trig_LH:
          {
            // The first 7 results are never tested for LH.
            if (idxLastResult < 7)
            {
              return;
            }
            var imo = UsedImotor.GetValue(idxLastResult);
            if (TrigLH(idxLastResult))
            {
              // LH starts a new run: the accumulators are set from this one period and the count
              // becomes 1.
              Trigger.TickAtTriggerLH = range.From;
              Trigger.Period_TrigLH = SlowBuffer.Period.GetValue(idxLastResult);
              CallTrigger?.Invoke(new TriggerFoundData(TriggerSource.Imotor, TriggerAction.LH, range.From, Trigger));
              TrigState = TrigStates.Wait4trig_HL;
              if (isMotorAC)
              {
                Trigger.MCI_Acyc = imo;
                Trigger.ImRMS = SlowBuffer.Imo_rms.GetValue(idxLastResult); ;
                Trigger.ImRAV = SlowBuffer.Imo_rav.GetValue(idxLastResult);
              }
              else
              {
                Trigger.MCI_Acyc = double.NaN;
                Trigger.ImRMS = double.NaN;
                Trigger.ImRAV = double.NaN;
              }
              Trigger.Imotor = imo;
              // Charge of this period in ampere-seconds: mean current times period length.
              Trigger.MCI_As = imo * LineFreq.Period_s;
              Trigger.InrushCurrent_A = imo;
              Trigger.ImAVG = SlowBuffer.Imo_avg.GetValue(idxLastResult);
              Trigger.I12avg = SlowBuffer.I12_avg.GetValue(idxLastResult);
              Trigger.NumOfPeriods = 1;
            }
          }
          return;

        case TrigStates.Wait4trig_HL:
          {
            double imo = UsedImotor.GetValue(idxLastResult);

            if (isMotorAC)
            {
              Trigger.MCI_Acyc += imo;
              Trigger.ImRMS += SlowBuffer.Imo_rms.GetValue(idxLastResult); ;
              Trigger.ImRAV += SlowBuffer.Imo_rav.GetValue(idxLastResult);
            }
            Trigger.Imotor += imo;
            Trigger.MCI_As += imo * LineFreq.Period_s;
            // The inrush value keeps the largest absolute per-period current seen during the run.
            Trigger.InrushCurrent_A = Math.Max(Trigger.InrushCurrent_A, Math.Abs(imo));
            Trigger.ImAVG += this.SlowBuffer.Imo_avg.GetValue(idxLastResult);
            Trigger.I12avg += this.SlowBuffer.I12_avg.GetValue(idxLastResult);

            Trigger.NumOfPeriods++;

            // On HL the sums become means over the counted periods. MCI_Acyc and MCI_As stay
            // totals.
            if (TrigHL(idxLastResult))
            {
              Trigger.Period_TrigHL = SlowBuffer.Period.GetValue(idxLastResult);
              Trigger.TickAtTriggerHL = range.From;

              if (isMotorAC)
              {
                Trigger.ImRMS /= Trigger.NumOfPeriods;
                Trigger.ImRAV /= Trigger.NumOfPeriods;
              }
              Trigger.Imotor /= Trigger.NumOfPeriods;
              Trigger.ImAVG /= Trigger.NumOfPeriods;
              Trigger.I12avg /= Trigger.NumOfPeriods;

              // Only a StartPost answer moves on to the post-trigger wait.
              if (CallTrigger?.Invoke(new TriggerFoundData(TriggerSource.Imotor, TriggerAction.HL, range.From, Trigger)) == TriggerPostAction.StartPost)
              {
                TrigState = TrigStates.WaitPostTime;
              }
            }
          }
          return;

        case TrigStates.WaitPostTime:
          // Waits until Period is past the HL period by the slow post-trigger time, converted to
          // periods.
          if (Period > Trigger.Period_TrigHL + LineFreq.NumOfPeriods(Config.SlowBuf_PostTriggerTime.sec))
          {
            var newTrig = CallTrigger?.Invoke(new TriggerFoundData(TriggerSource.Imotor, TriggerAction.AfterPost, range.From, Trigger));
            // Restart returns to buffer filling; any other answer, including no callback, ends
            // detection.
            if (newTrig != null && newTrig == TriggerPostAction.Restart)
            {
              HoldMeasure();
            }
            else
            {
              TrigState = TrigStates.triggered;
            }
          }
          return;
        default:
          return;
      }
    }

    #endregion Public Methods
  }
}
