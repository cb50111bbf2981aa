/*
 * Defines the result records that device control hands out as event arguments. The base record
 * holds a start time in seconds and a millisecond offset, both clamped at zero. Subclasses add fan
 * and temperature readings, per-channel status for 'H' and 'L', and AC transformer measurements.
 * Building a GotResultTR calls LoadTemperaturValues, which reads the temperature reader singleton
 * and DeviceControlDev's instance, so every creation path depends on both, including Average and
 * the Clear factories. Ratios, reactances, capacitances and inductances are computed on each read
 * from U2_U1, Z1 and Freq. ToString(StringBuilder) turns a result into one comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using Peldetix.Device.Driver.Lib.Mathematics;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class GotResult : EventArgs
    {
        public double Time { get; private set; }
        /// <summary>
        /// Converts the stored millisecond offset to seconds, e.g. 1500 ms gives 1.5 s.
        /// </summary>
        public double RelTime_s { get { return RelTime_ms * 0.001; } }
        public int RelTime_ms { get; private set; }
        /// <summary>
        /// Negative inputs are clamped to zero, e.g. SetTime(-2.5, -10) leaves Time 0 and
        /// RelTime_ms 0.
        /// </summary>
        public void SetTime(double startTime_s, int relTime_ms)
        {
            Time = Math.Max(0, startTime_s);
            RelTime_ms = Math.Max(0, relTime_ms);
        }
        /// <summary>
        /// Copies both time values from another result, clamping them the same way.
        /// </summary>
        public void SetTime(GotResult res)
        {
            Time = Math.Max(0, res.Time);
            RelTime_ms = Math.Max(0, res.RelTime_ms);
        }
    }
    public class GotResultFan : GotResult
    {
        public double TempIntPS;
        public double TempIntBoard;
        public int FanSpeed;
        public bool FanFail;
        public string FanShuntStatus;
        public override string ToString()
        {
            return $"PS={TempIntPS:F1}°,Board={TempIntBoard:F1}°,Fan={FanSpeed:D}; FanSh={FanShuntStatus}";
        }
    }
    public class GotResultStatus : GotResult
    {
        public class Stat
        {
            public string StatusDU;
            public string StatusDiode;
            public float Uout;
            public float Iout;
            public string Comp;
            public override string ToString()
            {
                return $"DU ={StatusDU}; Diode ={StatusDiode}; Iout ={Iout}; Uout ={Uout},Comp ={Comp}";
            }
        }
        public Devices.mAtosMeasMode AtosMode;
        public string WrPsState;

        /// <summary>
        /// Both keys are filled at construction because ToString indexes 'H' and 'L' directly and
        /// would throw KeyNotFoundException if either were removed.
        /// </summary>
        public Dictionary<char, Stat> Status= new Dictionary<char, Stat>() {
                { 'H', new Stat() } , {'L',  new Stat() }
            };
        public override string ToString()
        {

            Stat statHv = Status['H'];
            Stat statLv = Status['L'];
            return $"AtosMode={AtosMode}; PS={WrPsState}; " 
                + $" H: {statHv}," 
                + $" L: {statLv}";
        }
    }
    public class GotResultTR : GotResult
    {
        public enum eACMode
        {
            Ratio, Imp, RatioMagBal
        };

        public bool Ratio3Ph;
        public eACMode ACMode;

        public Transformer.TrafoCombinationsKZ TrafoCombiKZ;

        public Complex U2_U1;
        public Complex Z1;
        public Complex U1, U2, I1;
        public double qual12, qual1, qual2;
        public double U2rms, Itrms, Itavg;
        public double ItrmsRel;
        public double IMax98400pk;
        public double Freq;
        public double Uset, Urange;
        public double Uearth_rms, Uearth_dc,Uearth_avg;
        public int GainN, GainX, GainIt;
        public int AnzPerioden;
        public string Phase = "";
        public string Relais;
        public Transformer.RelaisCodeCombi RelCombi;
        public double Tempcalc = Double.NaN;
        public Devices.TRMeasureParameter MeasParameter;
        /// <summary>
        /// Six slots stay NaN until LoadTemperaturValues fills them: slot 0 from TempCalc.TempE,
        /// slots 1 to 5 from the reader's first five temperatures.
        /// </summary>
        public double[] TempsMeasured = new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
        public mAtosMeasurementFlgs MeasFlgs;
        /// <summary>
        /// Only Average sets this, to the two results it merged. Otherwise it stays null.
        /// </summary>
        public GotResultTR[] FreqPair;
        public GotResultTR()
        {
            MeasFlgs = new mAtosMeasurementFlgs();
            MeasParameter = new Devices.TRMeasureParameter();
            LoadTemperaturValues();
                   // NaN parts carry through every derived property, so an unfilled result reports
                   // NaN rather than a plausible zero.
                   U2_U1 = new Complex ( double.NaN , double.NaN );
                   Z1= new Complex( double.NaN, double.NaN);
                   U1= new Complex( double.NaN, double.NaN);
                   U2= new Complex( double.NaN, double.NaN);
                   I1= new Complex( double.NaN, double.NaN);
        }

        /// <summary>
        /// MemberwiseClone copies references, so the copy and the original share TempsMeasured,
        /// MeasFlgs, MeasParameter, FreqPair and Status. Changing an element of one changes the
        /// other.
        /// </summary>
        public GotResultTR ShallowCopy()
        {
            return (GotResultTR)this.MemberwiseClone();
        }

        public Complex Ratio_ { get { return 1.0 / U2_U1; } }
        public double Angle_deg { get { return U2_U1.AngleInDegree(); } }
        /// <summary>
        /// Three-phase takes the magnitude of the reciprocal. Single-phase takes the reciprocal of
        /// the real part only, or NaN when that part is zero. Example: U2_U1 = 0.1+0.01i gives
        /// about 9.95 three-phase and 10 single-phase.
        /// </summary>
        public double Turnsratio { get {
               
                if (Ratio3Ph)
                {
                        return (1.0 / U2_U1).Magnitude;
                }
                else
                {
                   if (U2_U1.Real != 0)
                        return 1.0 / U2_U1.Real;
                   else
                        return Double.NaN;
                }
                
            } }
        public bool IsRatioNeg { get { return U2_U1.Real < 0; } }
        public string GainNX { get { return $"{GainN}{GainX}"; } }

        private static double Avg(double f1, double f2)
        { return (f1 + f2) * 0.5; }
        private static Complex Avg(Complex c1, Complex c2)
        { return (c1 + c2) * 0.5; }

        /// <summary>
        /// Merges two results. Complex values, U2rms, Itrms and Freq are averaged. Each quality is
        /// the larger value minus 0.3, rounded to two places (2.5 and 1.8 give 2.2). Gains, relay,
        /// combination and phase come from r1; MeasParameter and time come from r2, with the offset
        /// set to zero. Uset, AnzPerioden, the earth voltages, ACMode and Ratio3Ph keep constructor
        /// defaults, so Turnsratio takes the single-phase path.
        /// </summary>
        public static GotResultTR Average(GotResultTR r1,GotResultTR r2)
        {
            GotResultTR retRes = new GotResultTR();
            retRes.FreqPair = new GotResultTR[] { r1, r2 };
            retRes.U2_U1 = Avg(r1.U2_U1,r2.U2_U1);
            retRes.Z1= Avg(r1.Z1, r2.Z1);
            retRes.U1 = Avg(r1.U1, r2.U1);
            retRes.U2 = Avg(r1.U2, r2.U2);
            retRes.I1 = Avg(r1.I1,r2.I1);
            retRes.qual1 = Math.Round(Math.Max(r1.qual1,r2.qual1) - 0.3f,2);
            retRes.qual2 = Math.Round(Math.Max(r1.qual2, r2.qual2) - 0.3f, 2);
            retRes.qual12 = Math.Round(Math.Max(r1.qual12, r2.qual12) - 0.3f, 2);
            retRes.U2rms = Avg(r1.U2rms, r2.U2rms);
            retRes.Freq = Avg(r1.Freq, r2.Freq);
            retRes.Itrms = Avg(r1.Itrms, r2.Itrms);
            retRes.GainN= r1.GainN;
            retRes.GainX= r1.GainX;
            retRes.Relais = r1.Relais;
            retRes.TrafoCombiKZ = r1.TrafoCombiKZ;
            retRes.MeasParameter = r2.MeasParameter;
            retRes.Phase = r1.Phase;
            // Marks the merged result as the last one and to be shown, not first and not stored.
            retRes.MeasFlgs.bShow = true; 
            retRes.MeasFlgs.bLast = true;
            retRes.MeasFlgs.bFirst = false;
            retRes.MeasFlgs.bStore = false;
            retRes.SetTime(r2.Time, 0);
            return retRes;
        }

        public double Zabs { get { return Z1.Magnitude;} }
        public double Calc_Xs { get { return Z1.Imaginary; } }
        /// <summary>
        /// Parallel reactance from the admittance 1/Z. For Z = 3+4i, Im(1/Z) is -0.16, giving 6.25,
        /// which equals |Z|²/Xs.
        /// </summary>
        public double Calc_Xp { get { return -1 / (1/Z1).Imaginary; } }
        public double Calc_Rs { get { return Z1.Real; } }
        /// <summary>
        /// Series values divide by 2πf, so Freq 0 yields infinity or NaN instead of throwing.
        /// </summary>
        public double Calc_Ls { get { return Calc_Xs / (2*Math.PI * Freq); } }

        /// <summary>
        /// The sign follows Xs, so an inductive (positive) Xs yields a negative capacitance.
        /// </summary>
        public double Calc_Cs { get { return -1 / (Calc_Xs * 2 * Math.PI * Freq); } }

        /// <summary>
        /// For Z = 3+4i this gives 25/3 ≈ 8.33.
        /// </summary>
        public double Calc_Rp { get { return Z1.MagnitudeSquared() / Calc_Rs; } }
        public double Calc_Cp { get { return Calc_Cs / (1 + Calc_Rs * Calc_Rs / (Calc_Xs * Calc_Xs) ); } }
        public double Calc_Lp { get
            {
                // True only when Calc_Ls is zero (either sign). NaN fails both comparisons and
                // falls through.
                if (Calc_Ls <= 0 && Calc_Ls >= 0)
                    return double.PositiveInfinity;
                double w = Freq * 2 * Math.PI;
                // Derives parallel inductance from the parallel capacitance: Lp = -1/(Cp·ω²).
                return - 1/ ( Calc_Cp * w * w); } }

        public bool is_Inductive { get { return Calc_Is_Inductive(Calc_Cp, Freq); } }
        /// <summary>
        /// A parallel capacitance that, divided by the frequency, falls below a fixed small
        /// negative threshold counts as inductive.
        /// </summary>
        public static bool Calc_Is_Inductive(double Cx,  double f)
        { return Cx / f < -1.9999999999999998e-13; }


        /// <summary>
        /// A null builder is replaced by a new one, and the builder is returned for chaining. Ratio
        /// and RatioMagBal write the same six leading fields. Imp writes impedance magnitude and
        /// angle, then Uset, |U1|, |I1| and qual12 instead.
        /// </summary>
        public StringBuilder ToString(StringBuilder sb)
        {
            if (sb == null) { sb = new StringBuilder(); }

            switch (ACMode)
            {
                case eACMode.Ratio:
                    sb.AppendFormat("{0:F6}", Turnsratio);
                    sb.AppendFormat(",{0:F2}", Angle_deg);
                    sb.AppendFormat(",{0:F3}", Uset);
                    sb.AppendFormat(",{0:F5}", U1.Magnitude);
                    sb.AppendFormat(",{0:F5}", U2.Magnitude);
                    sb.AppendFormat(",{0:F2}", qual12);
                    break;
                case eACMode.RatioMagBal:
                    sb.AppendFormat("{0:F6}", Turnsratio);
                    sb.AppendFormat(",{0:F2}", Angle_deg);
                    sb.AppendFormat(",{0:F3}", Uset);
                    sb.AppendFormat(",{0:F5}", U1.Magnitude);
                    sb.AppendFormat(",{0:F5}", U2.Magnitude);
                    sb.AppendFormat(",{0:F2}", qual12);
                    break;
                case eACMode.Imp:
                    sb.AppendFormat("{0:F5}", Z1.Magnitude);
                    sb.AppendFormat(",{0:F2}", Z1.AngleInDegree());
                    sb.AppendFormat(",{0:F3}", Uset);
                    sb.AppendFormat(",{0:F3}", U1.Magnitude);
                    sb.AppendFormat(",{0:F3}", I1.Magnitude);
                    sb.AppendFormat(",{0:F2}", qual12);
                    break;
                // Any ACMode outside the three handled values throws here.
                default: throw new NotImplementedException("eACMode");
            }
            // The common tail writes Itrms ×1000 and the gains as a two-digit code (GainN 1, GainX
            // 2 gives "12"). It then writes bLast, AnzPerioden and the earth voltages.
            sb.AppendFormat(",{0:F3}", Itrms * 1000);
            sb.AppendFormat(",{0:D02}", GainN * 10 + GainX);
            sb.AppendFormat(",{0}", MeasFlgs.bLast);
            sb.AppendFormat(",{0}", AnzPerioden);
            sb.AppendFormat(",{0:F2}", Uearth_rms);
            sb.AppendFormat(",{0:F2}", Uearth_dc);
            return sb;
        }
       

        /// <summary>
        /// Builds a marker result with bClear and bFirst set and every measured value still NaN.
        /// </summary>
        public static GotResultTR GotResultTRClear(string ph)
        {
            return new GotResultTR() { Phase = ph, MeasFlgs = new mAtosMeasurementFlgs() { bClear = true, bFirst=true } };
        }
        /// <summary>
        /// Same marker as GotResultTRClear, but in RatioMagBal mode.
        /// </summary>
        public static GotResultTR GotResultMBClear(string ph)
        {
            return new GotResultTR()
                { Phase = ph, MeasFlgs = new mAtosMeasurementFlgs() { bClear = true, bFirst=true },
                ACMode=eACMode.RatioMagBal};
        }

        /// <summary>
        /// Uses "*" as the phase.
        /// </summary>
        public static GotResultTR GotResultTRClear()
        {
            return GotResultTRClear("*");
        }

        /// <summary>
        /// Slot 0 is NaN when no TempCalc is present. Slots 1 to 5 copy the reader list by
        /// position, so a list shorter than five throws IndexOutOfRangeException.
        /// </summary>
        public void LoadTemperaturValues()
        {
            double[] temperaturList = DrabeDex.Temperature.TemperatureReader.Instance.GetLastTemperatures().Temperatures;
            Devices.WRTempCalc TempData = DeviceControlDev.GetInstance().ActualParameterTR.TempCalc;
            if (TempData!= null)
            {
            TempsMeasured[0] = TempData.TempE;
            }
            else
            {
            TempsMeasured[0] = Double.NaN;
            }
            TempsMeasured[1] = temperaturList[0];
            TempsMeasured[2] = temperaturList[1];
            TempsMeasured[3] = temperaturList[2];
            TempsMeasured[4] = temperaturList[3];
            TempsMeasured[5] = temperaturList[4];

        }
    }


}
