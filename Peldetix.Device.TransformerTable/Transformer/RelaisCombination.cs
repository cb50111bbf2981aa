/*
 * Pairs a primary RelaisCodeH with a secondary RelaisCodeX and ties the pair to a vector group,
 * then picks stored combinations by vector group for the TR, WR and SCI cases. Each lookup filters
 * a combination list by Kennz and takes the last match when D13 is set and the first match
 * otherwise, so the list's order decides which entry a D13 request gets. Phase derives the B and C
 * phase pairs by stepping both codes along Next.
 */
using System;
using System.Linq;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class RelaisCodeCombi
    {
        public readonly RelaisCodeH Prim;
        public readonly RelaisCodeX Sec;

        public RelaisCodeCombi(RelaisCodeH relh, RelaisCodeX relx)
        {
            Prim = relh;
            Sec = relx;
        }

        /// <summary>
        /// 'B' advances both codes one step through Next and 'C' two steps; any other char, 'A'
        /// included, returns this same instance unchanged.
        /// </summary>
        public RelaisCodeCombi Phase(char ph)
        {
            switch (ph)
            {
                case 'B':
                    return new RelaisCodeCombi(Prim.Next, Sec.Next);
                case 'C':
                    return new RelaisCodeCombi(Prim.Next.Next, Sec.Next.Next);
                default:
                    return this;
            }
        }

        public override string ToString()
        {
            return $"{Prim}:{Sec}";
        }
    }

    public class RelaisCombination
    {
        public VectorGroups Kennz { get; }
        public readonly RelaisCodeCombi PrimSec;
        public bool IECStandard;
        public bool D13 { get; set; }

        /// <summary>
        /// kennz is resolved to a VectorGroups through VectorGroups.Get; IEC and d13 default to
        /// false.
        /// </summary>
        public RelaisCombination(int kennz, RelaisCodeH Prim, RelaisCodeX Sec, bool IEC = false, bool d13 = false)
        {
            this.Kennz = VectorGroups.Get(kennz);
            PrimSec = new RelaisCodeCombi(Prim, Sec);
            IECStandard = IEC;
            D13 = d13;
        }

        public override string ToString()
        {
            // Gives the PrimSec text, then -VG and the group, then a space and an asterisk when
            // D13 is set; without D13 the trailing space remains.
            return $"{PrimSec}-VG{Kennz} {(D13?"*":"")}";
        }

        public static RelaisCombination GetRelaisCombinationTR(TrafoCombinationsKZ TrafoKZ, VectorGroups VectorGroup)
        {
            return GetRelaisCombinationTR(TrafoKZ.TrafoCombi, VectorGroup, TrafoKZ.D13);
        }

        /// <summary>
        /// When no entry matches the group, FirstOrDefault or LastOrDefault returns null.
        /// </summary>
        public static RelaisCombination GetRelaisCombinationTR(TrafoCombinations Trafo, VectorGroups VectorGroup, bool D13)
        {
            var Combi = Trafo.RelaisCombiTR.Where(rc => rc.Kennz == VectorGroup);
            return D13 ? Combi.LastOrDefault() : Combi.FirstOrDefault();
        }

        public static RelaisCombination GetRelaisCombinationWR(TrafoCombinationsWR tcwr, VectorGroups VectorGroup, bool D13)
        {
            // A null WR table yields null instead of throwing.
            if (tcwr == null)
                return null;
            var Combi = tcwr.RelaisCombis.Where(rc => rc.Kennz == VectorGroup);
            return D13 ? Combi.LastOrDefault() : Combi.FirstOrDefault();
        }

        static public RelaisCombination GetRelaisCombinationSCI(TrafoCombinations TrafoCombi, VectorGroups VectorGroup, bool measureHSide, bool D13)
        {
            // Only the first WR table whose PN is PPPP, PPxx or PST_RH_PP is used.
            TrafoCombinationsWR Trafo = TrafoCombi.RelaisCombisWR.FirstOrDefault(s => s.PN == ePPPN.PPPP || s.PN == ePPPN.PPxx || s.PN == ePPPN.PST_RH_PP);
            if (Trafo == null)
                throw new ArgumentException("Trafo not found");
            var Combi = Trafo.RelaisCombis.Where(tr => tr.Kennz == VectorGroup);
            RelaisCombination RelaisC = D13?Combi.LastOrDefault(): Combi.FirstOrDefault();
            // Three limbs selects the *_short3 codes, and any other limb count selects the
            // *_short2 ones.
            var hs3limbs = (TrafoCombi.WindingCombi.Limbs == 3);
            // When the H side isn't measured, the primary is replaced by a short code and the
            // looked-up secondary is kept. Otherwise the looked-up primary is kept and the X side
            // is shorted. D13 is not passed on, so the result always has D13 false.
            if (!measureHSide)
                return new RelaisCombination(VectorGroup.i, hs3limbs ? RelaisCodeH.H_short3 : RelaisCodeH.H_short2, RelaisC.PrimSec.Sec);
            return new RelaisCombination(VectorGroup.i, RelaisC.PrimSec.Prim, hs3limbs ? RelaisCodeX.X_short3 : RelaisCodeX.X_short2);
        }
    }
}
