/*
 * Describes a winding connection by its primary and secondary id and text, its terminal count and
 * the voltage ranges offered for it. Every known connection is kept as a static instance.
 * GetWinding and Validate resolve a name by comparing it exactly against all four strings of each
 * entry in WindingConst, then accept two extra spellings. Both methods repeat the same matching
 * rules, so they must be changed together. The smaller arrays at the end group subsets of the
 * connections.
 */
using System;
using System.Collections.Generic;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class strWinding
    {
        public string PrimId;
        public string PrimText;

        ///<summary>
        /// Secondär Wicklung Id
        ///</summary> 
        public string SecId;
        ///<summary>
        /// Sekundär Wicklung Text
        ///</summary> 
        public string SecText;

        /// <summary>
        /// number of terminals
        /// </summary>
        public int Terminals;

        ///<summary>
        /// Variable secondary voltage combiances
        ///</summary> 
        public IList<VoltageType> Udef;

        public strWinding(string PrimId, string PrimText, string SecId, string SecText, int Terminals,
                        IList<VoltageType> Udef)
        {
            this.PrimId = PrimId;
            this.PrimText = PrimText;
            this.SecId = SecId;
            this.SecText = SecText;
            this.Terminals = Terminals;
            this.Udef = Udef;
        }

        public static strWinding GetWinding(string Bez)
        {
            // The first match in array order wins, and matching is case-sensitive. "YN" and "yn"
            // both find Winding_Yn, through its primary text and its secondary id, but "yN" finds
            // nothing.
            foreach (var w in WindingConst)
                if (w.PrimId == Bez || w.SecId == Bez || w.PrimText == Bez || w.SecText == Bez)
                    return w;

            // These two spellings appear in none of the four strings of any instance, so they are
            // mapped explicitly; any other unknown name throws a plain Exception.
            if (Bez == "∆") return Winding_D_;
            if (Bez == "CTm") return Winding_Cm;

            throw new Exception("No Valid Winding System found");
        }

        public static bool Validate(string Bez)
        {
            // Same search as GetWinding, but reports false instead of throwing.
            foreach (var w in WindingConst)
                if (w.PrimId == Bez || w.SecId == Bez || w.PrimText == Bez || w.SecText == Bez)
                    return true;

            if (Bez == "∆" || Bez == "CTm") return true;

            return false;
        }

        /// <summary>
        /// Ignores Opt250V and returns the same list as Udef.
        /// </summary>
        public IList<VoltageType> UdefAuto(bool Opt250V)
        {
            return Udef;
        }

        public override string ToString()
        {
            return PrimId;
        }

        /// <summary>
        /// These instances must be declared before WindingConst and the arrays below, because
        /// static initialisers run in textual order. Reading VoltageType's lists runs that class's
        /// static initialisation first.
        /// </summary>
        public static strWinding Winding_D_ = new strWinding("D", "D", "d", "d", 3, VoltageType.Voltages_10_250A);
        public static strWinding Winding_Yn = new strWinding("Yn", "YN", "yn", "yn", 4, VoltageType.Voltages_10_250A);
        public static strWinding Winding_Y_ = new strWinding("Y", "Y", "y", "y", 3, VoltageType.Voltages_10_250A);
        public static strWinding Winding_Z_ = new strWinding("Z", "Z", "z", "z", 3, VoltageType.Voltages_10_250A);
        public static strWinding Winding_ZN = new strWinding("Zn", "ZN", "zn", "zn", 4, VoltageType.Voltages_10_250A);
        public static strWinding Winding_S_ = new strWinding("S", "S", "s", "s", 2, VoltageType.Voltages_10_250A);
        public static strWinding Winding_Sd = new strWinding("Sd", "SD", "sd", "sd", 4, VoltageType.Voltages_10_250A);
        public static strWinding Winding_T_ = new strWinding("T", "T", "t", "t", 3, VoltageType.Voltages_10_250A);

        /// <summary>
        /// Only C and Cm offer Voltages_1_40. Every other winding shares one Voltages_10_250A list
        /// object, so changing that list changes all of them.
        /// </summary>
        public static strWinding Winding_C_ = new strWinding("C", "CT", "c", "ct", 2, VoltageType.Voltages_1_40);
        public static strWinding Winding_Cm = new strWinding("Cm", "CTM", "cm", "ctm", 4, VoltageType.Voltages_1_40);
        public static strWinding Winding_3P = new strWinding("3P", "3P", "3p", "3p", 3, VoltageType.Voltages_10_250A);
        /// <summary>
        /// The "?" winding is also in WindingConst, so GetWinding("?") returns it instead of
        /// throwing.
        /// </summary>
        public static strWinding Winding_QM = new strWinding("?", "?", "?", "?", 4, VoltageType.Voltages_10_250A);

        public static strWinding Winding_Ya = new strWinding("Ya", "YA", "ya", "ya", 3, VoltageType.Voltages_10_250A);
        public static strWinding Winding_Sa = new strWinding("Sa", "SA", "sa", "sa", 2, VoltageType.Voltages_10_250A);

        /// <summary>
        /// Sonderwickliungen für Überprüfung von Eichzählern.
        /// </summary>
        public static strWinding[] WindingConst = {
            Winding_D_,
            Winding_Yn,
            Winding_Y_,
            Winding_Z_,
            Winding_ZN,
            Winding_S_,
            Winding_C_, // Sonderwicklungen für Stromwandlermessung
            Winding_Cm, // Sonderwicklungen für Stromwandlermessung
            Winding_3P,
            Winding_QM,
            Winding_Ya, // für SN/AN Wicklung
            Winding_Sa,  // für SN/AN Wicklung
            Winding_Sd, // für SN/AN Wicklung
            Winding_T_
        };

        /// <summary>
        /// Subsets for callers; each entry is the same instance as in WindingConst, so reference
        /// comparisons against them hold.
        /// </summary>
        public static strWinding[] Windings_DYZYnZn = { Winding_D_, Winding_Yn, Winding_Y_, Winding_ZN, Winding_Z_ };

        public static strWinding[] Windings_DYZ = { Winding_D_, Winding_Y_, Winding_Z_ };

        public static strWinding[] Windings_DY = { Winding_D_, Winding_Y_ };

        public static strWinding[] Windings_YnZn = { Winding_Yn, Winding_ZN };
    }
}
