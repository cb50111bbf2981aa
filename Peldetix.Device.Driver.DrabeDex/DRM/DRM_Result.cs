/*
 * Holds the result types of one tap-change measurement. DRM_Result bundles the motor result, the
 * DRM result, several trigger-aligned traces and the transition. DRM_Result_Motor is built from
 * the configured transition plus a DRM_TrigImotorResult, copying its ticks and current values, and
 * formats them as a CSV header, a CSV line or a text summary. DRM_TrigImotorResult holds the motor
 * trigger ticks, current figures and period indices, derives the duration from them and offers its
 * own shorter CSV form.
 */
using System;
using System.Linq;
using System.Runtime;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.DrabeDex.DRM;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    /// <summary>
    ///  alle Results
    /// </summary>
    public class DRM_Result
    {
        public DRM_Result_Motor Motor;
        public DRM_Results_DRM DRM;
        public DRM_Results_Trace TraceMotor;            //ImoRMS
        public DRM_Results_Trace TraceI12slow;          //I12_avg aka Environment
        /// <summary>
        /// Marked obsolete with error set to true, so any code that still uses this field fails to
        /// compile and must use TraceDRM_I.
        /// </summary>
        [System.Obsolete("TraceDRM heisst neu TraceDRM_I", true)]      
        public DRM_Results_Trace TraceDRM;              //I12DRM
        public DRM_Results_Trace TraceDRM_I;            //I12DRM
        public DRM_Results_Trace TraceDRM_Uf;            //U12_DRM
        public DRM_Results_Trace TraceDRM_R;            //R12_DRM
        public DRM_TCTransition Transition;
    }


    public class DRM_Result_Motor 
    {
        public DRM_TCTransition Trns;           // Richtung: From, To, Phase, ForceDir
        public DRM_Tick Duration;               // Duration
        public DRM_Tick TrigLH;                 // TickCount bei Trigger LH

        public double Imotor_Inrush;
        public double Imotor_RMS;              //RMS-Period-Simple
        public double Imotor_AVG;                //AVG-Periods-Simple diskret
        public double Imotor_RAV;                //RectAVG-Periods-Simple 
        public double Imotor;                    //wie oben, je nach pg_Para_AVG 
        public double MCI_Acyc;                 //MCI_Acyc
        public double MCI_As;

        /// <summary>
        /// The transition is always taken from the config; all measured values come only from the
        /// trigger result.
        /// </summary>
        public DRM_Result_Motor(DRM_Config config, DRM_TrigImotorResult res)
        {
            Trns=config.TapChangerTransition;

            // With no trigger result the object keeps the transition and leaves the ticks and
            // every current at their default values.
            if (res == null)
                return;     //abhaengig vom pg_Para_AT muss die Triggerung evtl noch nicht (fertig berechnet)sein!

            TrigLH = res.TickAtTriggerLH;
            Duration = res.Duration;
            Imotor_Inrush = res.InrushCurrent_A;
            Imotor_RMS = res.ImRMS;
            Imotor_AVG = res.ImAVG;
            Imotor_RAV = res.ImRAV;
            Imotor = res.Imotor;
            MCI_Acyc = res.MCI_Acyc;
            MCI_As = res.MCI_As;
        }

        public static string FormatCSVHeader(string Sep = ";")
        {
            // Passing the default transition with the header flag yields the column caption or
            // captions for the transition, so the header and FormatCSVLine start with the same
            // transition columns.
            string s = $"{DRM_TCTransition.ToString_PhFrTo(default,true)}" + Sep +
                       $"Duration"                                          + Sep +
                       $"MCIAc[Acyc]"                                       + Sep +
                       $"MCIAs[As]"                                         + Sep +
                       $"Inrush[A]"                                         + Sep +
                       $"Imotor[A]"                                         + Sep +
                       $"Irms[A]"                                           + Sep +
                       $"Iavg[A]"                                           + Sep +
                       $"Irav[A]";
            return s;
        }

        public string FormatCSVLine(string Sep = ";")
        {
            // The column order must match FormatCSVHeader, with duration, MCI values, inrush,
            // chosen Imotor, then RMS, AVG and RAV, because the header is written separately.
            string s = $"{DRM_TCTransition.ToString_PhFrTo(Trns,false)}" + Sep +
                       $"{Duration.sec:F2}" + Sep +
                       $"{MCI_Acyc:F3}" + Sep +
                       $"{MCI_As:F3}" + Sep +
                       $"{Imotor_Inrush:F3}" + Sep +
                       $"{Imotor:F3}" + Sep +
                       $"{Imotor_RMS:F3}" + Sep +
                       $"{Imotor_AVG:F3}" + Sep +
                       $"{Imotor_RAV:F3}";

            return s;
        }

        /// <summary>
        /// Uses the From/Direction/Phase transition text, while the CSV forms use Phase/From/To.
        /// </summary>
        public override string ToString()
        {
            return
                $"ResultMotor, {DRM_TCTransition.ToString_FrDiPh(Trns,false)}, " +
                $"Duration={Duration.sec:F2}s; " +
                $"MCI_Acyc={MCI_Acyc:F3}A, MCI_As={MCI_As:F3}A, Inrush={Imotor_Inrush:F3}A, " +
                $"Imotor={Imotor:F3}A, Irms={Imotor_RMS:F3}A " +
                $", Iavg={Imotor_AVG:F3}A " +
                $", Irav={Imotor_RAV:F3}A " +
                " ";
        }
    }


        /// <summary>
    /// Ergebnisliste Motortrigger
    /// </summary>
    public class DRM_TrigImotorResult
    {
        public DRM_Tick TickAtTriggerHL;
        public DRM_Tick TickAtTriggerLH;
        
        public double MCI_Acyc;             // MCI_Acyc
        public double MCI_As;               // MCI_As
        public double InrushCurrent_A;      // Inrush

        //Alle beziehen den betrag des Motorstroms
        public double Imotor;               //wie oben, je nach user1c.pg_Para_AVG
        public double ImRMS;                //RMS-Period-Simple
        public double ImAVG;                //AVG-Periods-Simple diskret
        public double ImRAV;                //RectAVG-Periods-Simple 
        public double I12avg;               //I12 Mittelwert (zur hervorhebung der Tapwechselzeit im motorTrigger-Result)
        public int NumOfPeriods;
        public int Period_TrigLH;
        public int Period_TrigHL;
        /// <summary>
        /// Computed on each read from the two trigger ticks; for example LH at 2.00 s and HL at
        /// 5.50 s gives 3.50 s.
        /// </summary>
        public DRM_Tick Duration => (TickAtTriggerHL - TickAtTriggerLH);
        /// <summary>
        /// Clamped at zero so that a missing or earlier HL period cannot give a negative window
        /// length; LH period 10 and HL period 7 gives 0, while HL period 25 gives 15.
        /// </summary>
        public int Period_Duration => Math.Max(0,Period_TrigHL - Period_TrigLH);
        
         /// <summary>
         /// Returns the header for FormatCSVLine's five columns with a fixed ";" separator; unlike
         /// the other formatters it has no separator parameter, and some captions carry a trailing
         /// space.
         /// </summary>
         public static string FormatHeFormatCSVHeaderader()
        {
            return "TrigLH;"                +
                   "Duration;"              +
                   "MCIAc[Acyc]; "          +
                   "MCIAs[As]; "            +
                   "Inrush[A]"              ;
        }

        /// <summary>
        /// Writes the columns in the header's order: LH trigger time and duration in seconds, then
        /// the MCI values and inrush current with three decimals.
        /// </summary>
        public string FormatCSVLine()
        {
            return $"{TickAtTriggerLH.sec:F2};" +
                   $"{Duration.sec:F2};" +
                   $"{MCI_Acyc:F3};" +
                   $"{MCI_As:F3};" +
                   $"{InrushCurrent_A:F3}";
        }

        public override string ToString()
        {
            return $"TrigImo, " +
                   $"TrigLH={TickAtTriggerLH.sec:F2}, "+
                   $"Duration={Duration.sec:F2}s; " +
                   $"MCI_Acyc={MCI_Acyc:F3}A, MCI_As={MCI_As:F3}A, Inrush={InrushCurrent_A:F3}A";
        }
    }

}
