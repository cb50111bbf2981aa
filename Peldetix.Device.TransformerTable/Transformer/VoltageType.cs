/*
 * Defines the selectable measuring voltage ranges as shared instances, each with a display text
 * and a nominal value. It also keeps fixed lists of the ranges a winding may offer. Lookup by text
 * searches Voltages_All, while Validate and isMemberOf compare references, so only these static
 * instances are recognised.
 */
using System.Collections.Generic;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class VoltageType
    {
        public static VoltageType Voltage_1V = new VoltageType("1V", 1);
        public static VoltageType Voltage_4V = new VoltageType("4V", 4);
        public static VoltageType Voltage_10V = new VoltageType("10V", 10);
        public static VoltageType Voltage_10VP = new VoltageType("10VP", 9);
        public static VoltageType Voltage_40V = new VoltageType("40V", 40);
        public static VoltageType Voltage_100V = new VoltageType("100V", 100);
        public static VoltageType Voltage_250V = new VoltageType("250V", 250);
        /// <summary>
        /// Auto carries the nominal value 40 and is told apart by AutoSelect rather than by its
        /// number.
        /// </summary>
        public static VoltageType Voltage_Auto = new VoltageType("Auto", 40) { AutoSelect = true };

        /// <summary>
        /// The lists must stay below the instances, since static initialisers run in textual order
        /// and would otherwise store nulls. Voltages_1_40 is an array and the others are List
        /// objects; all of them satisfy the IList parameters below.
        /// </summary>
        public static List<VoltageType> Voltages_10_250A = new List<VoltageType>( new VoltageType[] { Voltage_4V, Voltage_10V, Voltage_40V, Voltage_100V, Voltage_250V, Voltage_Auto});
        public static VoltageType[] Voltages_1_40 = new [] { Voltage_1V, Voltage_10V, Voltage_40V };
        public static List<VoltageType> Voltages_All = new List<VoltageType>(new VoltageType[] { Voltage_1V, Voltage_4V, Voltage_10V, Voltage_10VP, Voltage_40V, Voltage_100V, Voltage_250V, Voltage_Auto  });

        public bool AutoSelect;
        private VoltageType(string Bez, float Unom)
        {
            this.Bez = Bez;
            this.Unom = Unom;
        }
        public string Bez { get; set; }
        public float Unom { get; set; }

        public override string ToString() { return Bez; }

        /// <summary>
        /// Validate C or use first possible from arry
        /// </summary>
        /// <param name="PossibleVoltages"></param>
        /// <param name="CheckVoltage"></param>
        /// <returns></returns>
        public static VoltageType Validate(IList<VoltageType> PossibleVoltages, VoltageType CheckVoltage)
        {
            // Compares references, so another instance with the same text and value is not
            // accepted. The fallback is the list's first entry, and an empty list makes the
            // indexer throw.
            foreach (var v in PossibleVoltages)
                if (ReferenceEquals(v, CheckVoltage))
                    return CheckVoltage;

            return PossibleVoltages[0];
        }

        /// <summary>
        /// VoltageType withm help of the ID Value
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static VoltageType GetVoltageType(string Value)
        {
            // Exact, case-sensitive match on Bez among Voltages_All, returning null for unknown
            // text; "auto", for example, does not find Auto.
            foreach (var o in Voltages_All)
                if (o.Bez == Value)
                    return o;

            return null;
        }

        /// <summary>
        /// return true when one element out of the volts list is the same like this
        /// </summary>
        /// <param name="volts"></param>
        /// <returns></returns>
        public bool isMemberOf(IList<VoltageType> volts)
        {
            // VoltageType does not override Equals, so this is reference equality, as in Validate.
            foreach (var i in volts)
                if (Equals(i)) return true;

            return false;
        }

        /// <summary>
        /// Decides by display text alone, and since Bez is settable, any instance whose text starts
        /// with "Ext" counts.
        /// </summary>
        public bool isExtVoltage()
        {
            return Bez.StartsWith("Ext");
        }
    }
}
