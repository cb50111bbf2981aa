/*
 * Turns a double into text made of a number, a prefix and a unit. Each subclass supplies
 * Format_Val_Pre_Unit, which splits a value into these three strings for a given IFormatProvider.
 * Every public formatting method here calls it and only arranges the parts: as value, space,
 * prefix and unit; as a composite format string; or as a string of one-character layout codes.
 * Overloads without a provider use the static DefaultFormatProvider, which starts as the invariant
 * culture and is shared by every instance and by FormatUnit.
 */
using System;
using System.Globalization;
using System.Text;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    /// <summary>
    /// Holds the three parts produced by Format_Val_Pre_Unit, kept apart so callers can lay them
    /// out in any order.
    /// </summary>
    public struct FmtData
    {
        public string Val;
        public string Prefix;
        public string Unit;

        public FmtData(string val, string prefix, string unit)
        {
            Val = val;
            Prefix = prefix;
            Unit = unit;
        }

        /// <summary>
        /// Prefix and unit joined, as used for placeholder {1} in composite formats, e.g. "k" + "W"
        /// gives "kW".
        /// </summary>
        public string PrefixUnit => Prefix + Unit;
    }

    public abstract class FormatBase
    {
        #region static declaration

        /// <summary>
        /// Changing this affects every overload here and in FormatUnit that takes no provider,
        /// across all instances at once.
        /// </summary>
        public static IFormatProvider DefaultFormatProvider { get; set; } = CultureInfo.InvariantCulture;
        public static bool UseGloballyMoreResolution { get; set; }
        #endregion

        #region static functions

        public static double Celcius2Fahrenheit(double celsius)
        {
            // Example: 100 °C gives 100 * 1.8 + 32 = 212 °F.
            return (celsius * 1.8) + 32.0;
        }

        public static float Celcius2Fahrenheit(float celsius)
        {
            // Same conversion in single precision, so the result can differ from the double
            // overload in the last digits.
            return (celsius * 1.8f) + 32.0f;
        }
        #endregion
        #region properties

        public bool MoreResolution { get; set; } = false;
        #endregion
        #region methodes

        public string Format(IFormatProvider provider, double value)
        {
            return FormatWithUnit(provider, value);
        }

        /// <summary>
        /// Virtual so subclasses can change the default output; the overload with a provider does
        /// not go through this method.
        /// </summary>
        public virtual string Format(double value)
        {
            return FormatWithUnit(DefaultFormatProvider, value);
        }

        /* Format Are codes :
         * '.' as a simple space (same as Space in most cases)
         * 'v' as a place for the figures
         * 'p' as a place for the prefix
         * 'u' as a place for the unit
         * They could be combined with string.format rules :
         * for example : "v.pu" 
         */

        public string Format(double value, string format)
        {
            return Format(DefaultFormatProvider, value, format);
        }

        /// <summary>
        /// A format containing '{' is treated as a composite format with {0} as the value text and
        /// {1} as prefix plus unit; otherwise each character is a layout code. Example: "v.pu" with
        /// Val "1.23", Prefix "k" and Unit "W" gives "1.23 kW". An empty format gives an empty
        /// string.
        /// </summary>
        public string Format(IFormatProvider formatProvider, double value, string format)
        {
            const string c_space = " ";

            FmtData fd = Format_Val_Pre_Unit(formatProvider, value);

            if (format.Contains("{"))
            {
                return string.Format(format, fd.Val, fd.PrefixUnit);
            }

            StringBuilder rslt = new StringBuilder();

            foreach (char formatCtrl in format)
            {
                switch (formatCtrl)
                {
                    case 'v':
                        rslt.Append(fd.Val);
                        break;
                    case 'u':
                        rslt.Append(fd.Unit);
                        break;
                    case 'p':
                        rslt.Append(fd.Prefix);
                        break;
                    case ' ':
                    case '.':
                        rslt.Append(c_space);
                        break;
                    // Any character that is not a code shows up as '?', so layout mistakes are
                    // visible in the output.
                    default:
                        rslt.Append("?");
                        break;
                }
            }

            return rslt.ToString();
        }

        /// <summary>
        /// Returns only the number text, dropping prefix and unit.
        /// </summary>
        public string FormatNumber(IFormatProvider provider, double value)
        {
            FmtData fd = Format_Val_Pre_Unit(provider, value);
            return fd.Val;
        }

        public string FormatNumber(double value)
        {
            return FormatNumber(DefaultFormatProvider, value);
        }

        public string FormatWithUnit(double value, int minValueLength = 0) // minValueLength can be used i.e for tables
        {
            return FormatWithUnit(DefaultFormatProvider, value, minValueLength);

        }

        /// <summary>
        /// PadLeft right-aligns the number within minValueLength characters before the fixed space,
        /// prefix and unit. Example: Val "1.5", Prefix "k", Unit "W" with length 6 gives "   1.5
        /// kW". A length shorter than the text leaves it unchanged.
        /// </summary>
        public string FormatWithUnit(IFormatProvider formatProvider, double value, int minValueLength = 0)
        {
            FmtData fd = Format_Val_Pre_Unit(formatProvider, value);

            return fd.Val.PadLeft(minValueLength) + " " + fd.Prefix + fd.Unit;
        }
        #endregion
        #region abstract

        protected FormatBase()
        {
        }

        public abstract string Unit(double value);

        /// <summary>
        /// Every formatting method in this class gets its parts from this method, so a subclass
        /// defines the whole numeric formatting here.
        /// </summary>
        public abstract FmtData Format_Val_Pre_Unit(IFormatProvider formatProvider, double Val);  // no static function here because of override
        public abstract FmtData Format_Val_Pre_Unit(double Val);
        #endregion
    }
}
