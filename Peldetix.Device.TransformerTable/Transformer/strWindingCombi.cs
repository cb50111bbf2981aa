/*
 * Defines the fixed catalogue of primary and secondary winding pairings and the lookups over it.
 * Each instance records its two strWinding sides, a limb count that fixes the phase letters, the
 * allowed VectorGroups, a unit and whether taps are allowed. The static Combi_ fields build every
 * instance once, and AllCombies lists them in search order. Get and Find resolve windings or
 * winding names to the first listed match: Get throws and Find returns null when none exists, and
 * GetCombies filters by side. StandardBase compares these objects with Equals, which this class
 * does not override, so lookups hand out the shared instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class strWindingCombi
    {
        public strWinding TypPrim;
        public strWinding TypSec;
        public bool TapsAllowed { get; set; } //ob an dieser Wicklung Taps zulässig sind
        public int Limbs; // 1,2,3 Schenkel

        public eUnit Unit;

        public char[] ListAllPhases { get; private set; }

        /// <summary>
        /// Every combination starts as a voltage winding with taps allowed, and the static fields
        /// override these with object initializers. Limbs other than 1, 2 or 3 throw, and a null vg
        /// throws ArgumentNullException.
        /// </summary>
        public strWindingCombi(strWinding typPrim, strWinding typSec, int limbs, VectorGroups[] vg)
        {
            TypPrim = typPrim;
            TypSec = typSec;
            Limbs = limbs;
            VG = vg ?? throw new ArgumentNullException(nameof(vg));
            Unit = eUnit.Voltage;
            TapsAllowed = true;

            // The phase arrays below are instance field initializers, which C# runs before the
            // constructor body, so they are already filled here; 3 limbs give A, B, C.
            switch (limbs)
            {
                case 1:
                    ListAllPhases = _Ph_A;
                    break;
                case 2:
                    ListAllPhases = _Ph_AB;
                    break;
                case 3:
                    ListAllPhases = _Ph_ABC;
                    break;
                default:
                    throw new System.IndexOutOfRangeException("[1,2,3]");
            }
        }

        /// <summary>
        /// Each instance holds its own phase arrays, so changing the contents of ListAllPhases
        /// affects only this combination.
        /// </summary>
        private readonly char[] _Ph_A = new char[] { 'A' };
        private readonly char[] _Ph_AB = new char[] { 'A', 'B' };
        private readonly char[] _Ph_ABC = new char[] { 'A', 'B', 'C' };


        public VectorGroups[] VG;

        public override string ToString()
        {
            // Uses PrimId for the first side and SecId for the second.
            return TypPrim.PrimId + ":" + TypSec.SecId;
        }

        #region Get

        /// <summary>
        /// Matches with Equals against AllCombies in order and throws for a pairing outside the
        /// list; Find is the non-throwing variant.
        /// </summary>
        public static strWindingCombi Get(strWinding TypPrim, strWinding TypSec)
        {
            foreach (var v in AllCombies)
            {
                if (v.TypPrim.Equals(TypPrim) && v.TypSec.Equals(TypSec))
                    return v;
            }

            throw new Exception("Winding combination not found.");
        }

        /// <summary>
        /// Names are resolved through strWinding.GetWinding before the search.
        /// </summary>
        public static strWindingCombi Get(string TypPrim, string TypSec)
        {
            var Prim = strWinding.GetWinding(TypPrim);
            var Sec = strWinding.GetWinding(TypSec);
            return Get(Prim, Sec);
        }

        public static strWindingCombi Find(strWinding TypPrim, strWinding TypSec)
        {
            foreach (var v in AllCombies)
            {
                if (v.TypPrim.Equals(TypPrim) && v.TypSec.Equals(TypSec))
                    return v;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when vg.i is 0 or 6 and the concatenated PrimText values of the two
        /// windings form one of the five listed strings; all other inputs give false.
        /// </summary>
        public static bool isD13possible(strWindingCombi wc, VectorGroups vg)
        {
            //https://www.tdworld.com/overhead-distribution/article/20973542/understanding-phase-shifts-in-a-distribution-transformer
            int i = vg.i;
            //AutoTrafo statt Dyn.13
            if (i is 0 or 6)
            {
                string s = wc.TypPrim.PrimText + wc.TypSec.PrimText;
                switch (s)
                {
                    case "DD":
                    case "DZ":
                    case "DZN":
                    case "ZD":
                    case "ZND":
                        return true;
                }
            }
            return false;
        }

        public static strWindingCombi Find(string TypPrim, string TypSec)
        {
            var Prim = strWinding.GetWinding(TypPrim);
            var Sec = strWinding.GetWinding(TypSec);
            return Find(Prim, Sec);
        }

        /// <summary>
        /// Compares the sides with ==, whereas Get, Find and GetCombies use Equals.
        /// </summary>
        public static bool Equal(strWindingCombi c1, strWindingCombi c2)
        {
            return (c1.TypPrim == c2.TypPrim) && (c1.TypSec == c2.TypSec);
        }

        /// <summary>
        /// A null collection leaves that side unfiltered, and output keeps AllCombies order.
        /// Example: Prim null and Sec holding Winding_D_ gives Combi_D_d_, Combi_Ynd_, Combi_Y_d_,
        /// Combi_Z_d_ and Combi_Znd_.
        /// </summary>
        public static List<strWindingCombi> GetCombies(ICollection<strWinding> Prim, ICollection<strWinding> Sec)
        {
            var x = new List<strWindingCombi>();
            foreach (var v in AllCombies)
            {
                if ((Prim == null) || (Prim.Contains(v.TypPrim)))
                {
                    if ((Sec == null) || (Sec.Contains(v.TypSec)))
                    {
                        x.Add(v);
                    }
                }
            }
            return x;
        }

        #endregion

        /// <summary>
        /// Static fields initialize in text order, so these must stay above AllCombies; below it,
        /// its entries would be null.
        /// </summary>
        public static strWindingCombi Combi_D_d_ = new(strWinding.Winding_D_, strWinding.Winding_D_, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_D_yn = new(strWinding.Winding_D_, strWinding.Winding_Yn, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_D_y_ = new(strWinding.Winding_D_, strWinding.Winding_Y_, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_D_zn = new(strWinding.Winding_D_, strWinding.Winding_ZN, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_D_z_ = new(strWinding.Winding_D_, strWinding.Winding_Z_, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_Ynd_ = new(strWinding.Winding_Yn, strWinding.Winding_D_, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Ynyn = new(strWinding.Winding_Yn, strWinding.Winding_Yn, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_Yny_ = new(strWinding.Winding_Yn, strWinding.Winding_Y_, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_Ynzn = new(strWinding.Winding_Yn, strWinding.Winding_ZN, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Ynz_ = new(strWinding.Winding_Yn, strWinding.Winding_Z_, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Ynya = new(strWinding.Winding_Yn, strWinding.Winding_Ya, 3, VectorGroups.VG__0___________);
        public static strWindingCombi Combi_Y_d_ = new(strWinding.Winding_Y_, strWinding.Winding_D_, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Y_yn = new(strWinding.Winding_Y_, strWinding.Winding_Yn, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_Y_y_ = new(strWinding.Winding_Y_, strWinding.Winding_Y_, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_Y_zn = new(strWinding.Winding_Y_, strWinding.Winding_ZN, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Y_z_ = new(strWinding.Winding_Y_, strWinding.Winding_Z_, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Y_Ya = new(strWinding.Winding_Y_, strWinding.Winding_Ya, 3, VectorGroups.VG__0___________);
        public static strWindingCombi Combi_Z_d_ = new(strWinding.Winding_Z_, strWinding.Winding_D_, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_Z_yn = new(strWinding.Winding_Z_, strWinding.Winding_Yn, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Z_y_ = new(strWinding.Winding_Z_, strWinding.Winding_Y_, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Znd_ = new(strWinding.Winding_ZN, strWinding.Winding_D_, 3, VectorGroups.VG_Q0_2_4_6_8_A_);
        public static strWindingCombi Combi_Znyn = new(strWinding.Winding_ZN, strWinding.Winding_Yn, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        public static strWindingCombi Combi_Zny_ = new(strWinding.Winding_ZN, strWinding.Winding_Y_, 3, VectorGroups.VG_Q_1_3_5_7_9_B);
        /// <summary>
        /// Single-limb combinations get only phase A in ListAllPhases, while Combi_S_sd is built
        /// with three limbs.
        /// </summary>
        public static strWindingCombi Combi_S_s_ = new(strWinding.Winding_S_, strWinding.Winding_S_, 1, VectorGroups.VG_Q0_____6_____);
        public static strWindingCombi Combi_S_sa = new(strWinding.Winding_S_, strWinding.Winding_Sa, 1, VectorGroups.VG__0___________);
        public static strWindingCombi Combi_S_sd = new(strWinding.Winding_S_, strWinding.Winding_Sd, 3, VectorGroups.VG_Q0_____6_____);
        /// <summary>
        /// The object initializer runs after the constructor, so TapsAllowed false and the current
        /// unit replace its defaults.
        /// </summary>
        public static strWindingCombi Combi_C_c_ = new(strWinding.Winding_C_, strWinding.Winding_C_, 1, VectorGroups.VG_Q0_____6_____) {TapsAllowed = false, Unit = eUnit.Current};
        public static strWindingCombi Combi_C_cm = new(strWinding.Winding_C_, strWinding.Winding_Cm, 3, VectorGroups.VG__0_____6_____) {TapsAllowed = false, Unit = eUnit.Current};
        public static strWindingCombi Combi_3P3p = new(strWinding.Winding_3P, strWinding.Winding_3P, 3, VectorGroups.VG__3P__________);
        public static strWindingCombi Combi_Qmqm = new(strWinding.Winding_QM, strWinding.Winding_QM, 3, VectorGroups.VG_Q____________) {TapsAllowed = false};
        public static strWindingCombi Combi_T_t_ = new(strWinding.Winding_T_, strWinding.Winding_T_, 2, VectorGroups.VG__01_________B) {TapsAllowed = false};

        /// <summary>
        /// The order sets which match Get and Find return first and the order of GetCombies
        /// results.
        /// </summary>
        public static strWindingCombi[] AllCombies =
        {
            Combi_D_d_,
            Combi_D_yn,
            Combi_D_y_,
            Combi_D_zn,
            Combi_D_z_,
            Combi_Ynd_,
            Combi_Ynyn,
            Combi_Yny_,
            Combi_Ynzn,
            Combi_Ynz_,
            Combi_Ynya,
            Combi_Y_d_,
            Combi_Y_yn,
            Combi_Y_y_,
            Combi_Y_zn,
            Combi_Y_z_,
            Combi_Y_Ya,
            Combi_Z_d_,
            Combi_Z_yn,
            Combi_Z_y_,
            Combi_Znd_,
            Combi_Znyn,
            Combi_Zny_,
            Combi_S_s_,
            Combi_S_sa,
            Combi_S_sd,
            Combi_C_c_,
            Combi_C_cm,
            Combi_3P3p,
            Combi_T_t_
        };
    }
}
