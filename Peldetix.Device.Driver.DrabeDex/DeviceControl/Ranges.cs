/*
 * Checks a measured value against inclusive limits, where a selector value picks which pair of
 * limits applies.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    [DebuggerDisplay("LowerUpperPair={this.Lower} .. {this.Upper}")]
    public struct LowerUpperPair
    {
        public double Lower;
        public double Upper;

        public LowerUpperPair(double lower, double upper)
        {
            Lower = lower;
            Upper = upper;
        }

        /// <summary>
        /// Both ends are inclusive; NaN never passes.
        /// </summary>
        public bool inRange(double V) => Lower <= V && V <= Upper;
    }

    [DebuggerDisplay("Ranges={this.lst.First().Value} / {this.lst.Last().Value}")]
    public class Ranges
    {
        /// <summary>
        /// Keys are exclusive upper bounds on the selector, and double.MaxValue covers selectors
        /// above the lower keys; adding the same key twice throws.
        /// </summary>
        private readonly Dictionary<double, LowerUpperPair> lst = new Dictionary<double, LowerUpperPair>();

        public Ranges(LowerUpperPair r1)
        {
            lst.Add(double.MaxValue, r1);
        }

        public Ranges(LowerUpperPair r1, double Limit, LowerUpperPair r2)
        {
            lst.Add(Limit, r1);
            lst.Add(double.MaxValue, r2);
        }

        public void Add(double ValueBelow, LowerUpperPair range)
        {
            lst.Add(ValueBelow, range);
        }


        /// <summary>
        /// Tests Value against the pair of the first entry, in enumeration order, whose key exceeds
        /// RngSel. With Ranges(r1, 10, r2), RngSel 5 tests r1 and RngSel 20 tests r2. An RngSel of
        /// double.MaxValue or NaN matches no key and gives false.
        /// </summary>
        public bool inRange(double RngSel, double Value)
        {
            foreach (KeyValuePair<double, LowerUpperPair> x in lst)
            {
                if (RngSel < x.Key)
                {
                    return x.Value.inRange(Value);
                }
            }

            return false;
        }
    }
}
