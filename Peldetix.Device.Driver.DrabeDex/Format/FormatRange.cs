using System;

namespace Peldetix.Device.Driver.DrabeDex.Format
{
    /// <summary>
    /// IFormat to format a float number. 
    /// As there are two float numbers in MaxLi the FormatSet depends only on the P_Value (performance value/ Range)
    /// </summary>
    public class FormatRange
    {
        public FormatSet[] Tab;
        public string Name;    // Easy distinction between i.e. TC or RTD mode
        public float MaxVal;   // For Limits
        public bool SpacePrefix; // Space between digits and unit e.g. 1.23 kW  [bSpacePrefix=true] or 1.23kW [false]
        public bool TrimBegin;   // Trim the begin of output string (so that no spaces will be used) or fixed size

        public FormatRange(string _name, FormatSet[] _tab) : this(_name, _tab, true, false, 3.4028235E+38f)
        {

        }

        public FormatRange(string _name, FormatSet[] _tab, bool _SpacePrefix, bool _TrimBegin, float _maxVal)
        {
            Tab = _tab;
            Name = _name;
            SpacePrefix = _SpacePrefix;
            TrimBegin = _TrimBegin;
            MaxVal = _maxVal;
        }

        /// <summary>
        /// FindSetPara findes the Format for the actual Performance value. 
        /// </summary>
        /// <param name="para">The Performance Value to search for a matching format in the Array.
        /// The Performance Value is e.g. Span</param>
        /// <returns></returns>
        public FormatSet FindSetPara(float para)
        {
            foreach (var v in Tab)
            {
                // Tab must be ascending by P_MaxValue; the first set above |para| is taken.
                if (Math.Abs(para) < v.P_MaxValue)
                    return v;
            }

            // Also reached when |para| is beyond every set; an empty Tab throws.
            return Tab[Tab.Length - 1]; // Return the last one as it is, the biggest span area usually
        }

        /// <summary>
        /// Formats the number according to the performance value. This is used to format Channel data.
        /// The Span is used to select a specific format information from the Tab.
        /// </summary>
        /// <param name="f">The Channel Data to be formatted</param>
        /// <returns>A string</returns>
        public string Format(float f)
        {
            // no Third parameter, format to the Span as Performance Value
            return Format(f, f);
        }

        /// <summary>
        /// Formats the number according to the performance value
        /// </summary>
        /// <param name="f">The Number to be formatted</param>
        /// <param name="para">The Performance number.</param>
        /// <returns>A (unformated) string</returns>
        public string Format(float f, float para)
        {
            var set = FindSetPara(para);
            // The set's V_MinVal and V_MaxVal override the defaults stored in its FormatCmd.
            return FormatPrefix.FormatNumber(f, set.Fmt, SpacePrefix, TrimBegin, set.V_MinVal, set.V_MaxVal);
        }

        public override string ToString()
        {
            return Name;
        }

        public class FormatSet
        {
            public FormatPrefix.FormatCmd Fmt;  // How to format the value

            public float P_MaxValue;    // P_Value points to the Performance value
                                        // If P_Value is smaller than P_MaxValue then this set of values is used.

            public float V_MinVal;      // Check for values smaller than V_MinValue, use V_MinValue to 
                                        // calculate the exponent 

            public float V_MaxVal;      // Check for values bigger than V_MaxVal (overload case)
            /// <summary>
            /// Not used by Format; resolution comes from Fmt.MinReso.
            /// </summary>
            public float MinReso;       // Minimum value, which can be resolved.

            public FormatSet(float _P_MaxVal, float _V_MinVal, float _V_MaxVal, FormatPrefix.FormatCmd _Fmt, float _MinReso)
            {
                Fmt = _Fmt;
                P_MaxValue = _P_MaxVal;
                V_MinVal = _V_MinVal;
                V_MaxVal = _V_MaxVal;
                MinReso = _MinReso;
            }
        }
    }
}
