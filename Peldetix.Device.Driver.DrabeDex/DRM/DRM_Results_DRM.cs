/*
 * Turns an I12 trigger result into times measured from the corner tick, scaled signal levels and
 * the relative minimum level. It can then write these as a CSV header, a CSV line or a short
 * summary. The resistance part (DRM_R) is not set by the constructor; when it is assigned, nine
 * resistance and range columns are appended to the CSV line.
 */
using System.Runtime;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DRM;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    /// <summary>
    ///  Results_DRM
    /// </summary>
    public class DRM_Results_DRM
    {
        public DRM_TCTransition Trns;       
        public DRM_Tick dt_ImoLH_0;         //tC, if DRM_TrigI12Result not null
        public DRM_Tick dt_0_Minimum;       //t2
        public DRM_Tick dt_0_I12HL;         //t1 = (0-I12HL) Triggerung HL
        public DRM_Tick dt_0_I12LH;         //t3 = (0-I12LH) Triggerung LH
        public DRM_Tick dt_0_MaxSlope;      //tm
        public float ILevel100;             //Signalpegel100
        public float ULevel100;             //Spannungspegel Level100
        public float LevelMinimum;          //Level %Minimum I12avg
        public float MaxSlope;              //MaxSlope
        public DRM_Results_DRM_R DRM_R;     //RtRw+Ranges
        

        /// <summary>
        /// trig is dereferenced without a check and must not be null; trigMotor may be null.
        /// </summary>
        public DRM_Results_DRM(DRM_Config config,DRM_TrigI12Result trig,DRM_TrigImotorResult trigMotor)
        {
            Trns = config.TapChangerTransition;
            // tC is the corner tick minus the motor LH trigger tick; without a motor result it is
            // zero.
            dt_ImoLH_0 =  trigMotor!=null? trig.TickAtCorner - trigMotor.TickAtTriggerLH : DRM_Tick.Zero;
            // The HL trigger, the minimum and the LH trigger are stored relative to the corner, so
            // values before the corner come out negative.
            dt_0_I12HL = trig.TickAtTriggerHL - trig.TickAtCorner;
            dt_0_Minimum = trig.TickAtMinimum - trig.TickAtCorner;
            dt_0_I12LH = trig.TickAtTriggerLH - trig.TickAtCorner;
            // Taken as stored in the trigger result, without subtracting the corner tick.
            dt_0_MaxSlope = trig.TickAtMaxSlope;

            // Raw levels are multiplied by their channel scaling here, so these fields are in
            // physical units.
            ILevel100 = trig.ILevel100*trig.IScaling;
            ULevel100 = trig.ULevel100 * trig.UScaling;
            // The ratio uses the unscaled minimum and the unscaled level, so the scaling cancels;
            // a minimum of 40 against a level of 80 gives 0.5, which the P1 format shows as 50.0
            // %.
            LevelMinimum = trig.LevelMinimum/trig.ILevel100;   
            MaxSlope = trig.MaxSlope;
        }

    
        public static string FormatCSVHeader(string Sep = ";")
        {
            string s =
                $"{DRM_TCTransition.ToString_PhFrTo(default, true)}{Sep}" +
                $"P_F_T{Sep}" +
                $"tc[s]{Sep}" + 
                $"TrigHL[ms]{Sep}" +
                $"Min[ms]{Sep}" +
                $"TrigLH[ms]{Sep}" +
                $"LevMin[%]{Sep}" +
                $"Slope[A/s]{Sep}" +
                $"Ilevel";
            // The header always lists the nine resistance columns, but FormatCSVLine writes them
            // only when DRM_R is set.
            s += $"{Sep}Rt1{Sep}Rt2{Sep}Rt12{Sep}Rw1{Sep}Rw2{Sep}tT1[ms]{Sep}tT12[ms]{Sep}tT2[ms]{Sep}Tw2";
            return s;
        }
        
        public string FormatCSVLine(string Sep = ";")
        {
            // Builds the extra P_F_T column from fields 0, 5 and 6 of the transition's format.
            var xx =DRM_TCTransition.ToString("{0}_{5}_{6}",Trns,false);
            string s = $"{DRM_TCTransition.ToString_PhFrTo(Trns,false)}{Sep}" +
                       $"{xx}" + Sep +
                       $"{dt_ImoLH_0.sec:F2}" + Sep +
                       $"{dt_0_I12HL.msec:F1}" + Sep +
                       $"{dt_0_Minimum.msec:F1}" + Sep +
                       $"{dt_0_I12LH.msec:F1}" + Sep +
                       $"{LevelMinimum:P1}" + Sep +
                       $"{MaxSlope:F1}" + Sep +
                       $"{ILevel100:F3}" ;
            // Without resistance data the line ends after Ilevel and has nine fewer columns than
            // the header.
            if (DRM_R != null)
            {
                s += Sep + $"{DRM_R.Rt1:F3}" +
                           Sep + $"{DRM_R.Rt2:F3}" +
                           Sep + $"{DRM_R.Rt12:F3}" +
                           Sep + $"{DRM_R.Rw1:F3}" +
                           Sep + $"{DRM_R.Rw2:F3}" +
                           Sep + $"{DRM_R.Rng_T1.Length.msec:F1}" +
                           Sep + $"{DRM_R.Rng_T12.Length.msec:F1}" +
                           Sep + $"{DRM_R.Rng_T2.Length.msec:F1}" +
                           Sep + $"{DRM_R.Rng_T2.To.msec:F1}";
            }
         
            return s;
        }

        public override string ToString()
        {
            return
                $"{DRM_TCTransition.ToString_PhFrTo(Trns,false)};" +
                $"tc={dt_ImoLH_0.sec:F2};" +
                $"thl={dt_0_I12HL.msec:F0};" +
                $"tmin={dt_0_Minimum.msec:F0};" +
                $"{dt_0_I12LH.msec:F0};" +
                $"{LevelMinimum:P1};" +
                $"{MaxSlope}";
        }

    }
}
