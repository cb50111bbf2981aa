using System;
using System.Linq;

namespace Peldetix.Device.TransformerTable.MagneticBalance
{
    /// <summary>
    /// Picks the relay wiring base type for magnetic balance from the primary winding type and, for
    /// delta and zigzag windings, from the relay combination.
    /// </summary>
    public class MagBalance
    {
        public enum eMagBalBaseType
        {
            /// <summary>
            /// Zwei Phasen von 1 benachbarten (Winding 3-Schenkel) W-System nebeneinander
            /// Wirkung des Magnetischen Flusses löschen sich aus
            /// </summary>
            M3_D12,
            /// <summary>
            /// Zwei Phasen von 1 benachbarten (Winding 3-Schenkel) W-System nebeneinander
            /// Wirkung des Magnetischen Flusses löschen sich aus
            /// </summary>
            M3_D13,
            /// <summary>
            /// Alle Phasen von einem W-System auf zwei Schenkel verteilt
            /// Wirkung des Magnetischen Flusses löschen sich aus
            /// </summary>
            M4_10,
            /// <summary>
            /// Alle Phasen von einem W-System auf einem eigenem Schenkel
            /// Wirkung des Magnetischen Flusses löschen sich aus
            /// </summary>
            M3_Y,
            /// <summary>
            /// Nicht definiert, Umrüstung am Relais notwendig
            /// </summary>
            unkn
        }

        /// <summary>
        /// Welche Einstellung des Relais bezüglich Vektorgruppe ist die richtige
        ///
        /// M1 = V-ug
        /// M2=B
        /// M3=NB
        ///
        //     Rel.V       VG              TerN.V,TerN.B ist richtig
        //1:1:M4_10        0,3,6,8,11      46/13
        //1:1:M3_Y         1,8             23/01           
        //1:1:M3_D12       2,5,10,0        03/46(v)/46     03/13(v)/12(b)
        //1:1:M3_D13       4,7,9,11        13/46(v)/23     46/02(v-b),03/13(b-v)
        //1:2:M3_D12       3,6,9,8         03/46(v)/46     02/34(v)/64
        //1:2:M3_D13       4,7,10,2        13/46(v)/35     64/01(v-b),03/35(b-v)       
        //2:1:M3_Y         0,4,6,10        23/46           16/34
        //2:1:M3_D12       3,6,9,11        13/46(v)/46     36/24(v-b),24/36(b-v)
        //2:1:M3_D13       4,7,10,2        13/46(v)/12     35/24(b)/67
        //2:2:M3_Y         2,5,8           12/23           24/15
        //2:2:M3_D12       3,6,9,11        13/46(v)/46     24/15
        //2:2:M3_D13       5,8,11,2        24/15(v-b)/12   67/12
        //2:2:M3_Y         1,4,7,9,12      12/23           15/24

        /// </summary>
        /// <param name="trafoCombination"></param>
        /// <param name="vectorGroup"></param>
        /// <param name="d13"></param>
        /// <returns></returns>
        public static eMagBalBaseType FindOptimalMagBalanceConfiguration(Transformer.TrafoCombinations trafoCombination,
            Transformer.VectorGroups vectorGroup, bool d13)
        {
            // Only the primary winding letters decide the outcome; the secondary winding is used
            // only through the relay combination.
            switch (trafoCombination.WindingCombi.TypPrim.PrimText.ToUpper())
            {
                // Windings with a brought-out neutral always use the four-limb M4_10 setup,
                // whatever the vector group.
                case "YN":
                case "ZN":
                    return eMagBalBaseType.M4_10;
                case "Y": return eMagBalBaseType.M3_Y;
                case "Z":
                case "D":
                    // Only the first entry of RelaisCombisWR is looked at. No matching combination
                    // yields unkn, which means the relay has to be rewired.
                    var rc = Transformer.RelaisCombination.GetRelaisCombinationWR(trafoCombination.RelaisCombisWR[0], vectorGroup, d13);
                    if (rc == null)
                        return eMagBalBaseType.unkn;
                    // If the primary code for phase A contains terminal 2, this is treated as the
                    // D12 arrangement, otherwise as D13.
                    switch (rc.PrimSec.Prim.Phase('A').Value.Contains("2"))
                    {
                        case true:  return eMagBalBaseType.M3_D12;
                        case false: return eMagBalBaseType.M3_D13;
                    }
                    // This statement is never reached because both bool cases return.
                    break;
            }
            // Any other primary type, such as auto or single-phase windings, falls back to unkn.
            return eMagBalBaseType.unkn;

        }

    }
}
