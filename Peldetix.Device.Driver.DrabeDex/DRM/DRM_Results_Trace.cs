/*
 * Builds trigger-aligned sample windows ("traces") for display and evaluation. Each factory method
 * copies the values around a trigger from a per-period slow buffer or a per-sample fast buffer.
 * Index idxPre marks the trigger sample, Idx_2_s converts an index step to seconds, and Pegel100
 * is the level used to normalize the values. With no trigger the fast-buffer builders return an
 * empty trace with a NaN level, and the motor-based builders return an empty or fixed-length
 * window. GetTime, GetValue and AvgValue read a finished trace back, with positions taken relative
 * to idxPre.
 */
using System;
using System.Runtime;
using Peldetix.Device.Driver.Lib.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{


    public class DRM_Results_Trace
    {
        public DRM_TCTransition Trns;   
        public string Caption;
        public double Idx_2_s;      //x-Achse multipliziert mit...
        /// <summary>
        /// Number of samples before the trigger; Values[idxPre] is the trigger sample itself.
        /// </summary>
        public int idxPre;
        public float Pegel100;      //Faktor (wird normiert auf Initialwert bei Bildanzeige)
        public float[] Values;      //Werte 

        /// <summary>
        /// Leere List zum ent-Nullen
        /// </summary>
        public  DRM_Results_Trace() { }
        /// <summary>
        /// Pegel100 stays 0 with this constructor.
        /// </summary>
        public DRM_Results_Trace(DRM_TCTransition trns,string caption, double idx_2_s, int idxPre, float[] values)
        {
            Trns = trns;
            Caption = caption;
            Idx_2_s = idx_2_s;
            this.idxPre = idxPre;
            Values = values;
        }

        /// <summary>
        /// The window spans the pre-trigger periods, the motor run between the LH and HL periods,
        /// and the post-trigger periods; if NumOfPeriods gives 25 before and 50 after and the run
        /// lasts 100 periods, then s = 25 + 100 + 50 + 1 = 176.
        /// </summary>
        public static DRM_Results_Trace DRM_Results_Trace_ImoRMS(DRM_Config config, DRM_Imotor motor, DRM_TrigImotorResult TrigMotorResult)
        {
            int iPre = config.LineFrequencyMotor.NumOfPeriods( config.SlowBuf_PreTriggerTime.sec );
            // Without a motor trigger the trace keeps an empty value array but still gets its
            // caption and idxPre.
            float[] vs = Array.Empty<float>();

            if(TrigMotorResult != null)
            {
                int s = iPre + TrigMotorResult.Period_Duration + config.LineFrequencyMotor.NumOfPeriods( config.SlowBuf_PostTriggerTime.sec ) + 1;
                vs = new float[s];
                for (int i = 0; i < s; i++)
                {
                    // Element iPre is the LH trigger period, because the buffer index is
                    // Period_TrigLH + i - iPre.
                    vs[i] = motor.SlowBuffer.Imo_rms.GetValue(TrigMotorResult.Period_TrigLH+i-iPre);
                }
            }
            return new DRM_Results_Trace
            {
                Trns = config.TapChangerTransition,
                Caption = $"ImoRMS {config.LineFrequencyMotor.Time_s(TrigMotorResult?.Period_TrigLH)}",
                Idx_2_s = motor.LineFreq.Period_s,
                idxPre = iPre,
                Values = vs,
                Pegel100 = 1.0f
            };
        }
        /// <summary>
        /// Same window and alignment as the RMS trace, but the values are read from the motor
        /// current selected as UsedImotor.
        /// </summary>
        public static DRM_Results_Trace DRM_Results_Trace_Imotor(DRM_Config config, DRM_Imotor motor, DRM_TrigImotorResult TrigMotorResult)
        {
            int iPre = config.LineFrequencyMotor.NumOfPeriods(config.SlowBuf_PreTriggerTime.sec);
            float[] vs= Array.Empty<float>();

            if(TrigMotorResult != null)
            {
                int s = iPre + TrigMotorResult.Period_Duration + config.LineFrequencyMotor.NumOfPeriods(config.SlowBuf_PostTriggerTime.sec) + 1;
                vs = new float[s];
                for (int i = 0; i < s; i++)
                {
                    int ix = TrigMotorResult.Period_TrigLH+i-iPre;
                    vs[i] = motor.UsedImotor.GetValue(ix);
                }
            }
            return new DRM_Results_Trace()
            {
                Trns = config.TapChangerTransition,
                Caption = $"Imotor {config.LineFrequencyMotor.Time_s(TrigMotorResult?.Period_TrigLH)}",
                Idx_2_s = motor.LineFreq.Period_s,
                idxPre = iPre,
                Values = vs,
                Pegel100 = 1f
            };
        }
        /// <summary>
        /// The I12 average per period is divided by Pegel100, so 1.0 is the reference level. A
        /// Pegel100 of 0 asks for automatic levelling from periods just before the trigger. When
        /// there is no motor trigger, the window is centred on the corner period of trig, which
        /// must then be non-null, and it has no run-length part.
        /// </summary>
        public static DRM_Results_Trace DRM_Results_Trace_I12AVG(DRM_Config config,DRM_Imotor motor,DRM_TrigImotorResult TrigMotorResult,float Pegel100, DRM_TrigI12Result trig)
        {
            int iPre = config.LineFrequencyMotor.NumOfPeriods(config.SlowBuf_PreTriggerTime.sec);
            int iPost = config.LineFrequencyMotor.NumOfPeriods(config.SlowBuf_PostTriggerTime.sec);
            float[] vs;

            if(TrigMotorResult != null)
            {
                int s = iPre + TrigMotorResult.Period_Duration + iPost + 1;

                vs = new float[s];
                if (Pegel100==0) //auto
                {
                    // Uses the periods from six before to one before the LH trigger, so the
                    // reference is the current level before the tap change starts.
                    Pegel100 = motor.SlowBuffer.I12_avg.Avg(new DRM_TickRange(TrigMotorResult.Period_TrigLH-6, TrigMotorResult.Period_TrigLH-1));
                }
                
                for (int i = 0; i < s; i++)
                {
                    int ix=TrigMotorResult.Period_TrigLH+i-iPre;
                    // Periods at or beyond the buffer's last computed result are not available yet
                    // and are filled with NaN instead.
                    if ( ix < motor.SlowBuffer.I12_avg.IdxlastResult)
                    {
                        vs[i] = motor.SlowBuffer.I12_avg.GetValue(ix)/ Pegel100;
                    }else
                    {
                        vs[i] = float.NaN;
                    }
                }
            }else
            {
                // Without a motor run the window is only pre + post + 1 periods long.
                int s = iPre + iPost + 1;
                vs = new float[s];
                
                if (Pegel100==0) 
                {
                    // Here the corner period is used as the range bound.
                    Pegel100 = motor.SlowBuffer.I12_avg.Avg(new DRM_TickRange(config.LineFrequencyMotor.NumOfPeriods(trig.TickAtCorner.sec)-6, config.LineFrequencyMotor.NumOfPeriods(trig.TickAtCorner.sec)-1));
                }
                // The trigger tick is converted from seconds to a period count so it can index the
                // per-period buffer.
                int PeriodCorner = config.LineFrequencyMotor.NumOfPeriods(trig.TickAtCorner.sec);

                for (int i = 0; i < s; i++)
                {
                    int ix=PeriodCorner+i-iPre;
                    if ( ix < motor.SlowBuffer.I12_avg.IdxlastResult)
                    {
                        vs[i] = motor.SlowBuffer.I12_avg.GetValue(ix)/ Pegel100;
                    }else
                    {
                        vs[i] = float.NaN;
                    }
                }
            }
            return new DRM_Results_Trace
            {
                Trns = config.TapChangerTransition,
                Caption = $"I{config.DRM_Mode.ICh}AVG {config.LineFrequencyMotor.Time_s(TrigMotorResult?.Period_TrigLH)}",
                Idx_2_s = motor.LineFreq.Period_s,
                idxPre = iPre,
                Values = vs,
                Pegel100 = Pegel100
            };
        }
        /// <summary>
        /// Copies the fast I12 samples around the corner tick. Each sample is divided by the
        /// buffer's scaling factor and by the trigger's ILevel100, so 1.0 equals the reference
        /// level, and is then smoothed. Pegel100 holds the inverse factor; for example a scaling
        /// factor of 2 and ILevel100 of 50 give ary_scale 0.01 and Pegel100 100.
        /// </summary>
        public static DRM_Results_Trace DRM_Results_Trace_I12DRM(DRM_Config config,DRM_I12 drm)
        {
            if (drm.Trigger == null)
            {
                return new DRM_Results_Trace
                {
                    Trns = config.TapChangerTransition,
                    Caption = $"I{config.DRM_Mode.ICh}DRM",
                    Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                    idxPre = 0,
                    Values = Array.Empty<float>(),
                    Pegel100 = float.NaN,
                };
            }


            int iPre = config.FastBuf_PreTriggerTime.Tick;
            int s = iPre + config.FastBuf_PostTriggerTime.Tick + 1;
            float[] vs = new float[s];
            // A new filter is created for each trace, so the smoothing starts fresh at the window
            // start and depends on the samples being fed in index order.
            DC_DynAvg_flt filter =new ((float)config.DynFilterI12DataFactor);
            float ary_scale= 1.0f/drm.I12_data.ScalingFactor/drm.Trigger.ILevel100;

            for (int i=0;i<s;i++)
            {
                int ix = drm.Trigger.TickAtCorner.Tick-iPre+i;
                float value = (float)drm.I12_data.GetValue(ix)* ary_scale;
                vs[i]=filter.Average(value);
            } 
            return new DRM_Results_Trace
            {
                Trns = config.TapChangerTransition,
                Caption = $"I{config.DRM_Mode.ICh}DRM {drm.Trigger.TickAtCorner.sec:F2}",
                Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                idxPre = iPre,
                Values = vs,
                Pegel100 = 1.0f/ary_scale
            };
        }
        /// <summary>
        /// Same as the I12 trace, but it uses the U12 samples with ULevel100; samples at or past
        /// the I12 buffer's current index are NaN.
        /// </summary>
        public static DRM_Results_Trace DRM_Results_Trace_Uf12DRM(DRM_Config config,DRM_I12 drm)
        {
            if (drm.Trigger == null)
            {
                return new DRM_Results_Trace
                {
                    Trns = config.TapChangerTransition,
                    Caption = $"U{config.DRM_Mode.UCh}DRM",
                    Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                    idxPre = 0,
                    Values = Array.Empty<float>(),
                    Pegel100 = float.NaN,
                };
            }
            int iPre = config.FastBuf_PreTriggerTime.Tick;
            int s = iPre + config.FastBuf_PostTriggerTime.Tick + 1;
            float[] vs = new float[s];
            DC_DynAvg_flt filter =new ((float)config.DynFilterI12DataFactor);
            float ary_scale= 1.0f/drm.U12_data.ScalingFactor/drm.Trigger.ULevel100;

            for (int i=0;i<s;i++)
            {
                int ix = drm.Trigger.TickAtCorner.Tick-iPre+i;
                if (  ix < drm.I12_data.Idx) { 
                    float value = (float)drm.U12_data.GetValue(ix)* ary_scale;
                    vs[i]=filter.Average(value);
                }else
                {
                    vs[i]= float.NaN;
                }
            } 
            return new DRM_Results_Trace
            {
                Trns = config.TapChangerTransition,
                Caption = $"U{config.DRM_Mode.UCh}DRM {drm.Trigger.TickAtCorner.sec:F2}",
                Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                idxPre = iPre,
                Values = vs,
                Pegel100 = 1.0f/ary_scale
            };
        }
        /// <summary>
        /// Copies the slow U21 samples without scaling, so Pegel100 is 1. The caption names the
        /// other voltage channel: UCh '2' gives "Us1", and any other value gives "Us2".
        /// </summary>
        public static DRM_Results_Trace DRM_Results_Trace_Us12DRM(DRM_Config config,DRM_I12 drm)
        {
            if (drm.Trigger == null)
            {
                return new DRM_Results_Trace
                {
                    Trns = config.TapChangerTransition,
                    Caption = $"Us{(config.DRM_Mode.UCh=='2'?'1':'2')}DRM",
                    Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                    idxPre = 0,
                    Values = Array.Empty<float>(),
                    Pegel100 = float.NaN,
                };
            }
            int iPre = config.FastBuf_PreTriggerTime.Tick;
            int s = iPre + config.FastBuf_PostTriggerTime.Tick + 1;
            float[] vs = new float[s];
            DC_DynAvg_flt filter =new ((float)config.DynFilterI12DataFactor);

            for (int i=0;i<s;i++)
            {
                int ix = drm.Trigger.TickAtCorner.Tick-iPre+i;
                if (  ix < drm.I12_data.Idx) { 
                    float value = (float)drm.U21_dataSlow.GetValue(ix);
                    vs[i]=filter.Average(value);
                }else
                {
                    vs[i]= float.NaN;
                }
            } 
            return new DRM_Results_Trace
            {
                Trns = config.TapChangerTransition,
                Caption = $"Us{(config.DRM_Mode.UCh=='2'?'1':'2')}" +
                          $"DRM {drm.Trigger.TickAtCorner.sec:F2}",
                Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                idxPre = iPre,
                Values = vs,
                Pegel100 = 1.0f
            };
        }

        /// <summary>
        /// Computes a smoothed resistance-like trace around the corner tick and needs both a
        /// trigger and nameplate data. Before the trigger the ratio TR is 0. After it, TR_1 applies
        /// up to rng_TR12_from samples past the trigger, then the mean TR_12 up to rng_TR12_to,
        /// then TR_2. With the default MaxValue bounds, TR_1 holds for the whole post-trigger part.
        /// </summary>
        public static DRM_Results_Trace DRM_Results_Trace_RDRM(DRM_Config config, DRM_I12 drm, int rng_TR12_from = Int32.MaxValue, int rng_TR12_to = Int32.MaxValue)
        {
            if ( drm.Trigger == null || config.NameplateDRM == null)
            {
                return new()
                {
                    Trns = config.TapChangerTransition,
                    Caption = $"R{config.DRM_Mode.ICh}DRM",
                    Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                    idxPre = 0,
                    Values = Array.Empty<float>(),
                    Pegel100 = float.NaN
                };
            }

            int iPre = config.FastBuf_PreTriggerTime.Tick;
            int s    = iPre + config.FastBuf_PostTriggerTime.Tick + 1;
            float[] vs = new float[s];
            DC_DynAvg_flt filter =new ((float)config.DynFilterI12DataFactor);
            
            float TR_1 = (float)config.NameplateDRM.GetTR(config.TapChangerTransition.TapFrom,config.SecondaryTapIndex);
            float TR_2 = (float)config.NameplateDRM.GetTR(config.TapChangerTransition.TapTo,config.SecondaryTapIndex);
            float TR_12= 0.5f*(TR_1+TR_2);

            //Ein Mittelwert vor dem Trigger hat den gleichen Offset
            DRM_TickRange rgOffset = new (drm.Trigger.TickAtCorner.Tick-iPre, drm.Trigger.TickAtCorner.Tick-new DRM_Tick(0.002).Tick);
            float Us21 = (float) drm.U21_dataSlow.AvgValue(rgOffset );
            // The U12 average over that range is subtracted from every U12 sample below, so the
            // voltage term is measured against its pre-trigger level.
            float Ush12= (float) drm.U12_data    .AvgValue(rgOffset );
            float Ish12= (float) drm.I12_data    .AvgValue(rgOffset );
            float R12_offs = Us21/Ish12;
            
            for (int i=0;i<s;i++)
            {
                int ix = drm.Trigger.TickAtCorner.Tick-iPre+i;
                float m3 = (float)drm.I12_data.GetValue(ix);
                float volt_sec_9V = (float)drm.U12_data.GetValue(ix) - Ush12;

                float TR;
                // Positions count from the trigger; with iPre 100, i 150, from 30 and to 60, i -
                // iPre is 50, so TR_12 is chosen.
                if (i < iPre)
                    TR = 0;
                else if ((i - iPre) < rng_TR12_from)
                    TR = TR_1;
                else if ((i - iPre) < rng_TR12_to)
                    TR = TR_12;
                else
                    TR = TR_2;
                
                // Resistance = (Us21 − (U12 − offset) × TR) / I12, computed per sample before
                // smoothing.
                float values_per67cL = (Us21 - (volt_sec_9V * TR)) / m3; //per Ohm
                vs[i] = filter.Average(values_per67cL);
            }
            return new DRM_Results_Trace
            {
                Trns = config.TapChangerTransition,
                Caption = $"RDRM "+
                          $"{drm.Trigger.TickAtCorner.sec:F2}",
                Idx_2_s = config.LineFrequencyMotor.FastSamplingTime,
                idxPre = iPre,
                Values = vs,
                Pegel100 = 1.0f
            };
        }

        /// <summary>
        /// Liefert die Zeit zu einem Index, relativ zum Trigger
        /// </summary>
        public double GetTime(int idx)
        {
            // idx here is an array index, unlike GetValue; with idxPre 25, Idx_2_s 0.02 and idx 30
            // the result is 0.1 s.
            return (idx-idxPre) * Idx_2_s;
        }
        public double GetTime_ms(int idx)
        {
            return (idx-idxPre) * Idx_2_s*1000;
        }

        /// <summary>
        /// returns value relative to trigger, limited to the stored range
        /// </summary>
        public float GetValue(int idx)
        {
            // Index is relative to the trigger and clamped to the first or last stored value; an
            // empty trace (no trigger) has no value and gives NaN, like its level.
            idx += idxPre;
            idx = Math.Max(idx, 0);
            idx = Math.Min(idx, Values.Length-1);
            
            return Values.Length == 0 ? float.NaN : Values[idx];
        }

        /// <summary>
        /// The range is given relative to the trigger and narrowed by tm at both ends, then clipped
        /// to the stored values; with idxPre 10, range −5..5 and tm 1 it averages indices 6..14,
        /// which is 9 values. If clipping leaves nothing, the sum stays 0 and is divided by to −
        /// from + 1, which gives NaN when that is zero.
        /// </summary>
        public double AvgValue(DRM_TickRange r,int tm=0)
        {
            double d = 0;
            int from = Math.Max(idxPre+r.From.Tick +tm, 0);
            int to   = Math.Min(idxPre +r.To.Tick-tm, Values.Length-1);
            for (int i = from; i <= to; i++)
            {
                d += Values[i];
            }
            return d/(to-from+1);
        }
        public double AvgValue(DRM_TickRange r,DRM_Tick tm)
        {
            return AvgValue(r,tm.Tick);
        }
    }
}
