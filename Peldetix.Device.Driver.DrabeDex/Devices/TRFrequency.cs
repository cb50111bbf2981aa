/*
 * Turns a frequency given as millihertz, hertz or loosely formatted text into a TRFrequency that
 * wraps a TRFrequencyBase holding the nominal value, an optional percentage deviation and optional
 * fixed low and high limits. The FType selector decides which value As_mHz reports: the nominal
 * value, the lower bound or the upper bound, with fixed limits winning over the percentage. Cmd
 * sends that reported value to the device, while Caption always describes the nominal value and
 * deviation. ChangeType makes siblings that share one base but use another selector, and Verify
 * coerces any input into an instance or null.
 */
using System;
using System.Globalization;
using System.Text;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.SerialDriver;


namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Coordination of the DrabeDex
    /// *******************************************************************
    /// </summary>
    public class TRFrequency : mATOSCommand
    {

        /// <summary>
        /// Set only by the constructors and by ChangeType, whose copies hold this same instance.
        /// </summary>
        public TRFrequencyBase Freq { get; private set; }

        /// <summary>
        /// In As_mHz, F_Normal reports the nominal frequency, F_Min the lower bound and F_Plus the
        /// upper bound.
        /// </summary>
        public eFreqDevType FType { get; set; }

        public enum eFreqDevType { F_Normal, F_Min, F_Plus }


        #region Constructors
        /// <summary>
        /// Create a Fixed Frequency Object
        /// </summary>
        /// <param name="freq_mHz">Frequency in mHz</param>
        /// <param name="freqDev_proz">Percentage Deviation</param>
        /// <param name="FreqType">Frequency Type</param>
        public TRFrequency(int freq_mHz, int freqDev_proz, TRFrequencyBase.FreqTypes FreqType)
        {
            Freq = new TRFrequencyBase(freq_mHz, freqDev_proz, FreqType);
            FType = eFreqDevType.F_Normal;
        }
        
        /// <summary>
        /// Constructs a Frequency Object on giving Low Frequency and High Frequency Limits
        /// </summary>
        /// <param name="freq_mHz">Nominal Frequency in mHz</param>
        /// <param name="freqDev_proz">Deviation in percent</param>
        /// <param name="freqLow_mHz">Low Frequency Limit</param>
        /// <param name="freqHigh_mHz">High Frequency Limit</param>
        public TRFrequency(int freq_mHz, int freqDev_proz, int freqLow_mHz, int freqHigh_mHz)
        {
            Freq = new TRFrequencyBase(freq_mHz, freqDev_proz, freqLow_mHz, freqHigh_mHz);
            FType = eFreqDevType.F_Normal;
        }
        /// <summary>
        /// Extract a Numbe from String beginning at the left side
        /// </summary>
        /// <param name="fin">Input String</param>
        /// <param name="Num1">Nomial Frequency</param>
        /// <param name="Num2">Deviation</param>
        void ExtractNumber(string fin, ref float Num1, ref float Num2)
        {
            // The first run of digits and dots goes into sb, and the first other character ends
            // it; every later digit or dot, wherever it sits, is appended to sb2, so "50Hz +-2.5%"
            // yields 50 and 2.5.
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            Boolean IsIn1 = true;
            string inp = fin.Trim();

            for (int i = 0; i < inp.Length; i++)
            {
                char cv = inp[i];
                if (IsIn1)
                {
                    if (Char.IsDigit(cv) | cv == '.')
                        sb.Append(cv);
                    else
                        IsIn1 = false;
                }
                else
                {
                    if (Char.IsDigit(cv) | cv == '.')
                        sb2.Append(cv);
                }
            }
            // A malformed run such as "1.2.3" makes the conversion throw; the catch leaves the
            // outputs as the caller set them, and if Num1 fails, Num2 is not read at all.
            try
            {
                if (sb.Length > 0)
                    Num1 = Convert.ToSingle(sb.ToString(), CultureInfo.InvariantCulture);
                if (sb2.Length > 0)
                    Num2 = Convert.ToSingle(sb2.ToString(), CultureInfo.InvariantCulture);
            }
            catch { }
        }
        
        /// <summary>
        /// Create a Freqency from given string.
        /// </summary>
        /// <param name="Freq">Input string</param>
        public TRFrequency(string Freq) : this(Freq, false) { }
        
        /// <summary>
        /// Create a Frequency Object
        /// </summary>
        /// <param name="Freq">Input String</param>
        /// <param name="ThrowExceptions">Optionaly create Exception in invalid data</param>
        /// <exception cref="ArgumentException"></exception>
        public TRFrequency(String Freq, bool ThrowExceptions)
        {
            float F1 = 0;
            float F2 = 0;

            ExtractNumber(Freq, ref F1, ref F2);
            // Zero also covers text with no leading number or with an unparsable one; without
            // exceptions the value falls back to 49 Hz.
            if (F1 == 0)
            {
                if(ThrowExceptions)
                    throw new ArgumentException("Frequency out of range");
                F1 = 49;
            }
                
            if (F2 == 0)
            {
                // Adding 0.5 before truncation rounds to the nearest millihertz, so 49.9996 Hz
                // gives 49999.6 + 0.5 and then 50000.
                this.Freq = new TRFrequencyBase((int)((F1 * 1000) + 0.5));
                FType = eFreqDevType.F_Normal;
            }
            else
            {
                // The deviation is rounded to a whole percent the same way, so 2.5 becomes 3.
                this.Freq = new TRFrequencyBase((int)((F1 * 1000) + 0.5), (int)(F2 + 0.5));
                FType = eFreqDevType.F_Normal;
            }
        }

        public TRFrequency(Double Freq_Hz) : this((int)(Freq_Hz * 1000 + 0.5), 0, TRFrequencyBase.FreqTypes.Single)
        {
            FType = eFreqDevType.F_Normal;
        }
        public TRFrequency(int Freq_mHz) : this(Freq_mHz, 0, TRFrequencyBase.FreqTypes.Single)
        {
            FType = eFreqDevType.F_Normal;
        }
        /// <summary>
        /// A deviation makes the base a Pair, which Caption shows with ±.
        /// </summary>
        public TRFrequency(int Freq_mHz, int FreqDev_proz) : this(Freq_mHz, FreqDev_proz, TRFrequencyBase.FreqTypes.Pair)
        {
            FType = eFreqDevType.F_Normal;
        }

        #endregion



        /// <summary>
        /// Scales As_mHz, so the result also follows FType.
        /// </summary>
        public float As_Hz()
        {
            return As_mHz() * 0.001f;
        }

        public int As_mHz()
        {
            int retVal = Freq.Freq_mHz;
            // Integer division truncates: 50000 mHz at 3% gives 1500, so F_Min reports 48500 and
            // F_Plus reports 51500.
            int ofs = Freq.Freq_mHz * Freq.FreqDev_proz / 100;

            switch (FType)
            {
                case eFreqDevType.F_Min:
                    // A nonzero fixed limit takes precedence over the percentage, and zero counts
                    // as unset.
                    if (Freq.FreqLow_mHz != 0)
                        return Freq.FreqLow_mHz;
                    retVal -= ofs;
                    break;
                case eFreqDevType.F_Plus:
                    if (Freq.FreqHigh_mHz != 0)
                        return Freq.FreqHigh_mHz;
                    retVal += ofs;
                    break;
            }
            return retVal;
        }

        #region Implemented Methods
        public override string Cmd
        {
            get
            {
                // As_mHz returns an int, so F0 prints it without decimals, as in tf,48500.
                return $"tf,{As_mHz():F0}";
            }
        }
        /// <summary>
        /// Passes straight to the base implementation and returns its response.
        /// </summary>
        public RYI_Responds ExecCommand()
        {
            return base.ExecCommand();
        }

        public override string Caption
        {
            get
            {
                // If FType holds a value outside the enum, the literal "?" is kept, and
                // string.Format returns it unchanged.
                string Cap = "?";
                switch (FType)
                {
                    case eFreqDevType.F_Min:
                        Cap = "{0:F0}Hz -{1:F0}%";
                        break;
                    case eFreqDevType.F_Plus:
                        Cap = "{0:F0}Hz +{1:F0}%";
                        break;
                    case eFreqDevType.F_Normal:
                        Cap = Freq.FreqType == TRFrequencyBase.FreqTypes.Pair ? "{0:F0}Hz ±{1:F0}%" : "{0:F0} Hz";
                        break;
                }
                // Always shows the nominal frequency and percentage, never the limits or As_mHz,
                // so 50000 mHz at 3% with F_Min reads "50Hz -3%".
                return string.Format(Cap, Freq.Freq_mHz * 0.001f, Freq.FreqDev_proz);
            }
        }

        #endregion
        /// <summary>
        /// Leaves Freq null; only ChangeType uses this constructor, and it sets Freq at once.
        /// </summary>
        public TRFrequency()
        {

        }

        /// <summary>
        /// Create a copy of the Frequency Object with the given Type
        /// </summary>
        /// <param name="ftype">Target Frequency Type</param>
        /// <returns>New Object sharing the Frequency with the given Type</returns>
        public TRFrequency ChangeType(eFreqDevType ftype)
        {
            // The copy holds the same TRFrequencyBase, so f.ChangeType(F_Min).As_mHz() gives the
            // lower bound of f.
            return new TRFrequency() { Freq = this.Freq, FType = ftype };
        }


        #region Static Methods
        

        /// <summary>
        /// Check if the parameter is a valid Frequency
        /// If not null is returned
        /// </summary>
        /// <param name="obj">Input Object</param>
        /// <returns>NULL or TRFrequency Data</returns>
        public static TRFrequency? Verify(object obj)
        {

            // An existing instance is returned as it is, not copied.
            if (obj is TRFrequency)
                return (TRFrequency)obj;
            if (obj == null)
                return null;
            // Any other input goes through its text and the non-throwing string constructor. Text
            // without a number falls back to 49 Hz, so only results below 10 Hz, such as "5",
            // return null.
            TRFrequency T1 = new TRFrequency(obj.ToString());
            if(T1.As_Hz() < 10)
                return null;
            return T1;
        }
        #endregion



    }
}
