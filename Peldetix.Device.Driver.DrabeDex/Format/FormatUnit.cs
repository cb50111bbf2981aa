/*
 * Formats a float with composite format strings chosen by magnitude. The first FormatInfo whose
 * UpLim is above the absolute value is used, and its factor scales the value. The value goes into
 * placeholder {0}, with the three unit strings in {1}, {2} and {3}. Values at or above ValMax skip
 * the search and the scaling and use the last FormatInfo. All overloads end in FormatValUnit, with
 * the provider given or the one shared from FormatBase.
 */
using System;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    public class FormatUnit
    {
        public static IFormatProvider DefaultFormatProvider => FormatBase.DefaultFormatProvider;
        
        /// <summary>
        /// Must be ordered by rising UpLim, because the first match wins and the last entry is the
        /// fallback. An empty array makes FormatValUnit throw when it reads the fallback.
        /// </summary>
        public FormatInfo[] FmtInf;        // Ausgabefomate
        /// <summary>
        /// Passed as placeholders {1}, {2} and {3}, so each FormatInfo string can pick which unit
        /// spelling it shows.
        /// </summary>
        public string Unit1, Unit2, Unit3; // Einheitendarstellung
        public string Name;
        public float ValMax;       // Wenn Absolutwert >= ValMax dann kein Einheitenpräfix
        #region constructor

        /// <summary>
        /// The default ValMax of float.MaxValue means the magnitude search applies to every finite
        /// value.
        /// </summary>
        public FormatUnit(string typ, FormatInfo[] fi) : this(typ, fi, "", "", "", 3.4028235E+38f) { }
        public FormatUnit(string typ, FormatInfo[] fi, float valMax) : this(typ, fi, "", "", "", valMax) { }
        public FormatUnit(string typ, FormatInfo[] fi, string unit) : this(typ, fi, unit, unit, unit, 3.4028235E+38f) { }

        public FormatUnit(string typ, FormatInfo[] fi, string unit, string unit2, string unit3, float valMax) 
        {
            Name = typ;
            FmtInf = fi;
            Unit1 = unit;
            Unit2 = unit2;
            Unit3 = unit3;
            ValMax = valMax;

        }
        #endregion
        #region public functions

        public string Format(float f, bool showUnit)
        {
            return Format(DefaultFormatProvider, f, showUnit);
        }

        public string Format(IFormatProvider provider, float f, bool showUnit)
        {
            // Without units the same format strings are used, but the unit placeholders receive
            // empty strings.
            return showUnit ? FormatValUnit(provider, f) : Format(provider, f);
        }

        public string Format(float f)
        {
            return Format(DefaultFormatProvider, f);
        }

        public string Format(IFormatProvider provider, float f)
        {
            return FormatValUnit(provider, f, "", "", "");
        }

        public string FormatValUnit(float f)
        {
            return FormatValUnit(DefaultFormatProvider, f);
        }

        public string FormatValUnit(IFormatProvider provider, float f)
        {
            return FormatValUnit(provider, f, Unit1, Unit2, Unit3);
        }

        public string FormatValUnit(float f, string unit1, string unit2, string unit3)
        {
            return FormatValUnit(DefaultFormatProvider, f, unit1, unit2, unit3);
        }

        /// <summary>
        /// Example: entries (UpLim 1, "{0:0.0} m{1}", factor 1000) and (UpLim 1000, "{0:0.00} {1}",
        /// factor 1) with unit "V". For 0.25 the first entry matches and gives "250.0 mV"; for 12
        /// the second gives "12.00 V". NaN fails v &lt; ValMax and uses the last entry unscaled.
        /// </summary>
        public string FormatValUnit(IFormatProvider provider, float f, string unit1, string unit2, string unit3)
        {
            float v = Math.Abs(f);
            var fi = FmtInf[FmtInf.Length - 1];

            if (v < ValMax)
            {
                foreach (var f2 in FmtInf)
                    if (v < f2.UpLim)
                    {
                        fi = f2;
                        break;
                    }

                // A factor of 1 leaves the value as it is, so the multiply is skipped.
                if (fi.Fak1e3 != 1)
                    f *= fi.Fak1e3;
            }

            // The sign is tested after scaling, and negative values use FmtNeg so they can have
            // their own layout.
            return string.Format(provider, (f < 0) ? fi.FmtNeg : fi.FmtPos, f, unit1, unit2, unit3);
        }

        #endregion
        #region nested helper

        public class FormatInfo
        {
            public string FmtPos, FmtNeg;        // Ausgabeformat
            public float UpLim;
            /// <summary>
            /// The value is multiplied by this before formatting; the shorter constructors set it
            /// to 1.
            /// </summary>
            public float Fak1e3;         // Umrechnungsfaktor (nur bei Dezibel auf 1 !)

            public FormatInfo(float UpLim, string Fmt) : this(UpLim, Fmt, Fmt, 1.0f)
            {
            }

            public FormatInfo(float UpLim, string Fmt, float Fak1e3) : this(UpLim, Fmt, Fmt, Fak1e3)
            {
            }

            public FormatInfo(float UpLim, string FmtPos, string FmtNeg, float Fak1e3)
            {
                this.FmtPos = FmtPos;
                this.FmtNeg = FmtNeg;
                this.UpLim = UpLim;
                this.Fak1e3 = Fak1e3;
            }
        }
        #endregion
    }
}
