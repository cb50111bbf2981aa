using System;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    /// <summary>
    /// This class can format numbers to an 4 digit style with Si Prefixes for Engineers ( 'µ', 'm', ' ', 'k', 'M", 'G')
    /// The classes formats the number according to it's absolut value and a selectable minimal and maximum value.
    /// </summary>
    public static class FormatPrefix
    {
        /// <summary>
        /// Shared static state written on every FormatNumber call, not tied to one caller.
        /// </summary>
        private static Prefixes.Prefix _LastUnit;

        public class Prefixes
        {
            public enum PrefixType { NoPrefix=0, Prefix_0_900=1 };

            public Prefix[]   Tab;
            public PrefixType typ;

            public Prefixes(PrefixType pt)
            {
                typ = pt;
                switch (pt)
                {
                    case PrefixType.NoPrefix:
                        Tab = new Prefix[] { new Prefix(' ', 0, 1.0f, 0f) };
                        break;
                    case PrefixType.Prefix_0_900:
                        // Each prefix's threshold is 0.9 times its factor, e.g. 'k' is chosen
                        // above 900.
                        Tab = GetArray(900e-3f);
                        break;
                    default:
                        Tab = new Prefix[] { new Prefix(' ', 0, 1.0f, 0f) };
                        break;
                }
            }

            private Prefix[] GetArray(float Limit)
            {
                return new Prefix[]
                       {
                           new Prefix('G',  9, 1e9f,  Limit),
                           new Prefix('M',  6, 1e6f,  Limit),
                           new Prefix('k',  3, 1e3f,  Limit),
                           new Prefix(' ',  0, 1.0f,  Limit),
                           new Prefix('m', -3, 1e-3f, Limit),
                           new Prefix('u', -6, 1e-6f, Limit),
                           new Prefix('n', -9, 1e-9f, Limit)
                       };
            }

            /// <summary>
            /// Tab runs from the largest prefix down; values at or below the smallest limit get the
            /// last entry.
            /// </summary>
            public Prefix FindPrefix(float Val)
            {
                if (typ == PrefixType.NoPrefix)
                    return Tab[0];

                foreach (var f in Tab)
                {
                    if (Val > f.Limit)
                        return f;
                }

                return Tab[Tab.Length - 1];
            }

            /// <summary>
            /// Prefix describes the prefix of a figure.
            /// </summary>
            public class Prefix
            {
                public char  Bez;     // char describes the lettter for the prefix
                public float Faktor;  // The Value of the prefix
                public float Limit;   // The place to switch to the next lower prefix

                public sbyte Exp10;    // Exp10 is Faktor as exponent 10, Faktor = 10 ^ Exp10,

                public Prefix(char Bez, sbyte Exp10, float Fak, float Lim)
                {
                    this.Bez = Bez;
                    this.Exp10 = Exp10;
                    Faktor = Fak;
                    // Limit is stored already scaled by the factor, e.g. 0.9 * 1e6 = 900000 for
                    // 'M'.
                    Limit = Lim * Fak;
                }

                public override string ToString()
                {
                    return Bez.ToString();
                }
            }

        }

        public class FormatCmd
        {
            public enum Reso { e1 = 0, e2, e5, Auto };

            public float MinReso;   // Resolution digits for the smallest Value, 
            // steps : 1, 2 and 5 each times the next bigger figure
            // t.B. 0.2 : 0.2, 0.4, 0.6, 0.8 1.0, 1.2 ...
            //      we will only use digits which are/can be displayed
            public Reso Resolution;  // Resolution of decimalDigits, (e1 e2 or e5)
            public char PosSign;     // Positive Sign (should only be '+' or ' ' 
            public Prefixes PrFix;   // Prefix

            public float ValMinFmt;  // Minimum Value dependent on MinReso - will be automatically calculated
            public float ValOvldFmt; // Maximum Value dependent on MinReso - will be automatically calculated

            public int MaxVal_1, MaxVal_2, MaxVal_5; // Autoselection of resolutions

            public string Ovld;      // String for the Overload Case. if Val >= ValOvldFmt

            public FormatCmd(float _MinReso, Prefixes.PrefixType  pretyp,
                             Reso reso, string Ovld, char PosSign, 
                             char NegSign, float _ValMinFmt, float _ValOverload)
            {
                MinReso   = _MinReso;
                Resolution = reso;
                this.Ovld = Ovld;
                this.PosSign = PosSign;
                PrFix     = new Prefixes(pretyp);

                ValMinFmt  = _ValMinFmt;
                ValOvldFmt = _ValOverload;

                // MinReso is truncated; e.g. 200 gives thresholds 200, 400 and 1000 for automatic
                // e1, e2 and e5.
                MaxVal_1 = (int)MinReso;
                MaxVal_2 = MaxVal_1 * 2;
                MaxVal_5 = MaxVal_1 * 5;
            }
            #region Some predefined Format commands for MaxLi-Atos

            public static readonly FormatCmd Format400_S = new FormatCmd(200, Prefixes.PrefixType.Prefix_0_900, Reso.Auto, " ++++  ", ' ', '-', 0, 1e9f);
            public static readonly FormatCmd Format1000_S = new FormatCmd(1000, Prefixes.PrefixType.Prefix_0_900, Reso.Auto, " ++++  ", ' ', '-', 0, 1e9f);
            public static readonly FormatCmd Format2000_S = new FormatCmd(2000, Prefixes.PrefixType.Prefix_0_900, Reso.Auto, " ++++  ", ' ', '-', 0, 1e9f);
            /// <summary>
            /// Constructed with 2000, identical to Format2000_S.
            /// </summary>
            public static readonly FormatCmd Format4000_S = new FormatCmd(2000, Prefixes.PrefixType.Prefix_0_900, Reso.Auto, " ++++  ", ' ', '-', 0, 1e9f);
            public static readonly FormatCmd Format10000_S = new FormatCmd(10000, Prefixes.PrefixType.Prefix_0_900, Reso.Auto, " ++++  ", ' ', '-', 0, 1e9f);
            public static readonly FormatCmd Format20000_S = new FormatCmd(20000, Prefixes.PrefixType.Prefix_0_900, Reso.Auto, " ++++  ", ' ', '-', 0, 1e9f);
            #endregion
        }

        private static readonly float[] ArrExp10Faktoren = new float[] { 1e-9f, 1e-8f, 1e-7f, 1e-6f, 1e-5f, 1e-4f, 1e-3f, 1e-2f, 1e-1f, 1e0f, 1e1f, 1e2f, 1e3f, 1e4f, 1e5f, 1e6f, 1e7f, 1e8f, 1e9f };    // Just only the most common values used

        private static float MultPow10(float f, sbyte s)
        {
            // Exponents beyond the table are reduced by steps of 9 so the final index stays in the
            // table.
            while (s <= -9)
            {
                f *= 1e-9f;
                s += 9;
            }

            while (s >= 9)
            {
                f *= (float)1e+9;
                s -= 9;
            }

            if (s >= -9 && s <= 9)
                return f = f * ArrExp10Faktoren[s + 9]; // multiply f by 10^s , use table values, because s is known : s=-7,-6 or -5 ...., standard order in MaxView is 't' to 'G' = -9 to 9

            return f;
        }

        /// <summary>
        /// returns the number of digits as needed for the value 
        /// (for 121 the result will be 3)
        /// </summary>
        /// <param name="l"> value to be analysed</param>
        /// <returns>number of digits</returns>
        public static sbyte NumDigits(long l)
        {
            l = Math.Abs(l);

            if (l < 10) return 1;
            if (l < 100) return 2;
            if (l < 1000) return 3;
            if (l < 10000) return 4;
            if (l < 100000) return 5;
            if (l < 1000000) return 6;
            if (l < 10000000) return 7;

            return 8;
        }

        /// <summary>
        /// Nomen Est Omen !
        /// NumDigits returns the number of digits of the
        /// double d, where d.00 has 2 digits, 
        /// ABCD can be formatted with maximum N digits
        /// returns a negative number if value is sub micro or sub milli ...
        /// </summary>
        /// <param name="value">the number to be analysed ($value > 0)</param>
        /// <param name="N">needed for formatting (needs to be >0)</param>
        /// <returns>the number of digits in ???.???E+??? fomat, 
        /// with rounded sub resolution values</returns>
        public static int NumDigits(double value, int N)
        {
            var v = Math.Abs(value);

            if (v < 1e-8) return -9;
            if (v < 1e-7) return -8;
            if (v < 1e-6) return -7;
            if (v < 1e-5) return -6;
            if (v < 1e-4) return -5;
            if (v < 1e-3) return -4;
            if (v < 1e-2) return -3;
            if (v < 1.0e-1) return -2;
            if (v < 1e0) return -1;

            if (v < 1e1) return 0;
            if (v < 1e2) return 1;
            if (v < 1e3) return 2;
            if (v < 1e4) return 3;
            if (v < 1e5) return 4;
            if (v < 1e6) return 5;
            if (v < 1e7) return 6;
            if (v < 1e8) return 7;
            if (v < 1e9) return 8;
            if (v < 1e10) return 9;
            if (v < 1e11) return 10;

            return 11;
        }

        /// <summary>
        /// Scales f by powers of ten until it reaches Max from below; the count is the decimal
        /// shift. f must be positive, or zero loops forever.
        /// </summary>
        public static sbyte AdjustNumber(ref float f, float Max)
        {
            sbyte i = 0;

            while (f > Max)
            {
                f *= 1e-1f;
                --i;
            }
            // After this loop f is at least Max, e.g. f = 3.5, Max = 200 gives 350 and i = 2.
            while (f < Max)
            {
                f *= 1e1f;
                ++i;
            }

            return i;
        }

        public static int AdjustNumber(ref double d, double Max)
        {
            var i = 0;
            while (Math.Abs(d) > Max)
            {
                d *= 1e-1d;
                --i;
            }

            while (Math.Abs(d) < Max)
            {
                d *= 1e1d;
                ++i;
            }

            return i;
        }

        private static void ExtractLastDigit(ref char t, ref long z) // Extracts the last digit
        {
            t = (char)(z % 10L + 48L);
            z /= 10L;
        }

        public static string FormatNumber(float Val, FormatCmd fmtinfo)
        {
            return FormatNumber(Val, fmtinfo, true, false, fmtinfo.ValMinFmt, fmtinfo.ValOvldFmt);
        }

        public static string FormatNumber(float Val, FormatCmd fmtinfo, float _ValMinFmt)
        {
            return FormatNumber(Val, fmtinfo, true, false, _ValMinFmt, fmtinfo.ValOvldFmt);
        }

        public static string FormatNumber(float Val, FormatCmd fmtinfo, bool SpacePrefix, bool TrimBegin, float _ValMinFmt, float _ValOvldFmt)
        {
            var AbsVal = Math.Abs(Val);
            if (AbsVal >= _ValOvldFmt)
                return fmtinfo.Ovld;   // Overload

            // Values below _ValMinFmt are sized as if they were _ValMinFmt, fixing the prefix and
            // decimals for tiny readings.
            var MinVal = Math.Max(AbsVal, _ValMinFmt); // Smallest value to fit with the smallest Prefix

            // Result will be 4 digints with a prefix.
            // Result is like [+] 4 digits [ ] 3 digits [ unit]
            // like +123.8 or -0.8800

            var Result = new char[16]; // A Temporary storage for construction of the string
            var last = Result.Length - 1; // Last Index into Result

            for (var i = 0; i < Result.Length; i++)
                Result[i] = ' ';


            var p = fmtinfo.PrFix.FindPrefix(MinVal); // searches for the "bigges" fitting pref

            MinVal /= p.Faktor; // now we have a value which fits with the short prefix 
            if (MinVal == 0) MinVal = 1; // a zero is sized as one unit of its prefix, e.g. 0.000 n

            // exp10 becomes the count of decimal places, e.g. 1.5 k with MinReso 200 scales 1.5 to
            // 1500 and returns 3.
            var exp10 = AdjustNumber(ref MinVal, fmtinfo.MinReso); // move value up to meet the Resolution requirement
            // No negative decimal count, and no more decimals than the buffer holds beside sign,
            // one digit, point, space and prefix.
            exp10 = Math.Clamp(exp10, (sbyte)0, (sbyte)(Result.Length - 5));

            // AbsVal is brought to the same integer scale, e.g. 1500 with exp10 3 and 'k' exponent
            // 3 stays 1500.
            AbsVal = MultPow10(AbsVal, (sbyte)(exp10 - p.Exp10)); // factor is 1 if exp10 == p.Exp10  works

            var tmpL = (long)MinVal;

            var eReso = fmtinfo.Resolution;
            // now decide which resolution to take
            if (eReso == FormatCmd.Reso.Auto)
            {
                if (tmpL >= fmtinfo.MaxVal_5)
                    eReso = FormatCmd.Reso.e5;
                else if (tmpL >= fmtinfo.MaxVal_2)
                    eReso = FormatCmd.Reso.e2;
                else
                    eReso = FormatCmd.Reso.e1;
            }

            // Look what size we need for our value

            var lastDigit = (long)(AbsVal * 2);
            var n = NumDigits(lastDigit / 2);

            switch (eReso)
            {
                case FormatCmd.Reso.e1: lastDigit = (lastDigit + 1) / 2;     n = NumDigits(lastDigit); break;
                // e2 rounds to the nearest even count, e5 to the nearest multiple of 5, both in
                // units of the last digit.
                case FormatCmd.Reso.e2: lastDigit = (lastDigit + 2) / 4 * 2; break;
                case FormatCmd.Reso.e5: lastDigit = (lastDigit + 5) / 10 * 5; break;
                default:                lastDigit = (lastDigit + 1) / 2;     n = NumDigits(lastDigit); break;
            }

            var decimalDigits = (byte)exp10; // decimalDigits for the Output 

            // Rounding up can add a digit, e.g. 9.96 to 10.0; one decimal, where there is one, is
            // dropped to keep the width.
            if (n < NumDigits(lastDigit) && decimalDigits > 0) // special case again : 0.96 means we have one more digit and one less decimal
            {
                --decimalDigits;
                lastDigit /= 10;
            }

            _LastUnit  = p; // setup last Unit !

            Result[last] = p.Bez;
            if (SpacePrefix)
                Result[--last] = ' ';

            // Fills digits from the right: prefix, optional space, decimals, point, integer part.
            for (var i = decimalDigits; i != 0; i--)  // decimalDigits -> insert a '.' later one...
                ExtractLastDigit(ref Result[--last], ref lastDigit);

            Result[--last] = '.';
            {
                // At most 8 integer digits, and at least one so 0 prints as "0".
                var i = 8;
                do
                {
                    ExtractLastDigit(ref Result[--last], ref lastDigit);
                    if (lastDigit == 0)
                        break;
                }
                while (--i > 0);
            }
            Result[--last] = Val < 0 ? '-' : fmtinfo.PosSign;

            // The buffer is 16 chars, so sign, digits, point, space and prefix must fit within it.
            var rslt = new string(Result, last, Result.Length - last);

            return TrimBegin ? rslt.TrimStart() : rslt;
        }
    }
}
