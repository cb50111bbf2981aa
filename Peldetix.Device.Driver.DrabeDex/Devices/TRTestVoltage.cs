/*
 * Wraps one test voltage for the instrument. The constructors parse or clamp the value into
 * Utest_V and pick a range, and Cmd passes both to GetCommand to build the device command. A
 * positive value selects AutoRange and gives a TACF command. A voltage built with an explicit
 * range gives TACR with the enum's number, and zero or a negative value switches to Off.
 * TRTestVoltage_Auto and Verify turn free text such as "10VP" or "Auto" into instances, including
 * the 10 V protect subtype, and the predefined instances are shared statics.
 */
using Peldetix.Device.Driver.Lib.Misc;
using System;
using System.Globalization;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class TRTestVoltage : mATOSCommand, ICaption
    {

        /// <summary> Automatic detection: Measure I first and use this V value for the test voltage </summary>
        public bool AutoDetect;

        /// <summary> Voltage range used for the command </summary>
        private eVoltageRanges Range;

        /// <summary> Frequency in mHz, sent with the command from 10Hz on </summary>
        private readonly int Freq_mHz;

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_250V = new(250);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_100V = new(100);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_40V = new(40);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_10V = new(10);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_10Vp = new(10, eVoltageRanges.Range_10Vp);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_4V = new(4);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_1V = new(1);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_0V = new(0);

        /// <summary> predefined</summary>
        public static readonly TRTestVoltage Ut_Auto = new(40) { AutoDetect = true };


        /// <summary> the V value for the actual test </summary>
        private double _Utest;

        /// <summary> All possible voltage ranges </summary>
        public enum eVoltageRanges : int
        {
            AutoRange = -1,
            Off = 0,
            Range_4V = 2,
            Range_10Vp = 3,
            Range_10V = 4,
            Range_40V = 5,
            Range_100V = 6,
            Range_250V = 7
        }

        /// <summary>
        /// Command for the given voltage
        /// </summary>
        public string GetCommand(double volt)
        {
            // Only set() assigns AutoRange, and only for positive voltages, so instances built
            // with an explicit range always take the TACR path below.
            if (Range == eVoltageRanges.AutoRange)
            {
                // The frequency is sent only from 10000 mHz (10 Hz) upward; below that, including
                // the default 0 when no frequency was given, the field is sent as 0; e.g. 40 V at
                // 50 Hz gives "TACF,40.00,50000".
                if (Freq_mHz >= 10000)
                {
                    return FormattableString.Invariant($"TACF,{volt:F2},{Freq_mHz:F0}");
                }
                else
                {
                    return FormattableString.Invariant($"TACF,{volt:F2},0");
                }
            }
            // The range is sent as its enum number, so Ut_10Vp gives "TACR,10.00,3", and a zero
            // voltage with range Off gives "TACR,0.00,0".
            return FormattableString.Invariant($"TACR,{volt:F2},{(int)Range}");
        }



        public double Utest_V
        {
            get { return _Utest; }
            set
            {
                // The cap at 250 V applies to every assignment, but negatives are not floored
                // here; set() maps them to 0.
                _Utest = Math.Min(value, 250);
            }
        }

        public TRTestVoltage(double Ut_V)
        {
            set(Ut_V);
        }


        /// <summary>
        /// Bypasses set(), so the range is kept as given and a non-positive value is not forced to
        /// 0.
        /// </summary>
        public TRTestVoltage(double Ut_V, eVoltageRanges range)
        {
            Utest_V = Ut_V;
            Range = range;
        }

        /// <summary>
        /// The chained constructor parses first and Freq_mHz is assigned after it, so the frequency
        /// only reaches the command when set() chose AutoRange.
        /// </summary>
        public TRTestVoltage(string Ut_V, TRFrequency freq) : this(Ut_V)
        {
            Freq_mHz = freq.As_mHz();
        }
        public TRTestVoltage(double Ut_V, TRFrequency freq) : this(Ut_V)
        {
            Freq_mHz = freq.As_mHz();
        }



        public TRTestVoltage(string Ut_V) : this(Ut_V, false)
        {
        }

        public TRTestVoltage(string Ut_V, bool SendExceptions)
        {
            try
            {
                // Strips surrounding 'V' and space characters and accepts a comma as decimal
                // separator, so " 12,5 V" becomes 12.5; any parse failure lands in the catch.
                double d = Convert.ToDouble(Ut_V.Trim("V ".ToCharArray()).Replace(',', '.'), CultureInfo.InvariantCulture);
                set(d);
            }
            catch
            {
                set(0);
                // On failure the instance still holds 0 V with range Off; an exception is raised
                // only when SendExceptions is true.
                if (SendExceptions)
                {
                    throw new ArgumentException("Voltage out of range");
                }
            }
        }

        /// <summary>
        /// Holds only the plain auto-range voltages; 0 V, the 10 V protect value and the
        /// auto-detect instance are not included.
        /// </summary>
        public static TRTestVoltage[] GetAllTestvoltages { get; } = { Ut_1V, Ut_4V,
        Ut_10V, Ut_40V, Ut_100V, Ut_250V  };

        public static TRTestVoltage Verify(object obj)
        {
            // Anything that is not already a TRTestVoltage is parsed from its ToString text, so
            // obj must not be null.
            if (obj is not TRTestVoltage utest) utest = TRTestVoltage_Auto(obj.ToString());
            return utest;
        }


        public override string Cmd => GetCommand(Utest_V);




        private void set(double Ut_V)
        {
            // Zero and negative inputs both switch the output off.
            if (Ut_V <= 0)
            {
                Range = eVoltageRanges.Off;
                Utest_V = 0;
            }
            else
            {
                // Positive values are capped at 250 V and switch the command to the auto-range
                // TACF form.
                Utest_V = Math.Min(250, Math.Abs(Ut_V));
                Range = eVoltageRanges.AutoRange;
            }
        }

        public override string Caption
        {
            get
            {
                // Below 5 V one decimal is shown and above that none, so 4 gives "4.0 V" and 40
                // gives "40 V"; auto-detect shows "Auto" whatever the value.
                if (AutoDetect) return "Auto";
                if (Utest_V < 5) return $"{Utest_V:F1} V";
                else return $"{Utest_V:F0} V";
            }
        }

        public string ToString(string Fmt)
        {
            // Fmt must be a composite format with placeholder 0, e.g. "{0:F1} V".
            return string.Format(Fmt, Utest_V);
        }

        public static TRTestVoltage TRTestVoltage_Auto(string Ut_V)
        {
            // 10V Protect
            if (Ut_V.Contains("P"))
            {
                // A 'P' anywhere marks 10 V protect; the number left after trimming spaces, 'V'
                // and 'P' is used, so "10VP" gives 10, and text that does not parse falls back to
                // 10.
                if (double.TryParse(Ut_V.Trim(" VP".ToCharArray()), NumberStyles.Float, CultureInfo.InvariantCulture, out double pvalue)) return new TRTestVoltage_10VProtect(pvalue);
                else return new TRTestVoltage_10VProtect(10);
            }
            // Auto
            else if (Ut_V.ToLower().Contains("a"))
            {
                // A case-insensitive 'a' selects auto detect; if the trimmed text does not parse,
                // as with the caption "Auto", Ut_Auto's voltage is used.
                if (!double.TryParse(Ut_V.Trim(" VAa".ToCharArray()), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) value = Ut_Auto.Utest_V;
                return new TRTestVoltage(value) { AutoDetect = true };
            }
            else
            {
                // All other text goes through the non-throwing string constructor.
                return new TRTestVoltage(Ut_V);
            }
        }
    }


}
