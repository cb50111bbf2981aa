/*
 * Describes one transformer winding combination for measurement, together with the correction
 * factors applied to its results. TrafoCombinations turns two enum codes into fixed factors in its
 * constructor and exposes them through three delegate fields that callers can replace. The static
 * _Korr_ helpers share the delegate signature, so they can be assigned for corrections that depend
 * on group or phase. The object also carries any number of WR tables tagged by ePPPN, which
 * GetAllPPxx lists and GetRelaisCombiWR searches. TrafoCombinationsKZ binds one combination to a
 * vector group, an ePPPN and a D13 flag, and when given an ePPPN it resolves the matching WR table
 * once, in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class TrafoCombinations
    {
        /// <summary>
        /// Signature shared by every correction: a vector group and a phase character go in, a
        /// factor comes out.
        /// </summary>
        public delegate double delKorr_kz_ph(VectorGroups Kennzahl, char Ph);

        /// <summary>
        /// Korrekturfaktor von der gemessenen TR auf die angezeigte TR
        /// </summary>
        public readonly double Fak_measuredTR_to_showedTR;

        /// <summary>
        /// Korrekturfaktor von der angezeigte TR auf die VR
        /// </summary> 
        public readonly double Fak_TR_to_VR;

        /// <summary>
        /// Required: the constructor throws when it is null, and ToString, Limbs and Phases all
        /// read through it.
        /// </summary>
        public strWindingCombi WindingCombi;

        public RelaisCombination[] RelaisCombiTR;

        /// <summary>
        /// The shorter constructor sets this to an empty array. TrafoCombinationsKZ expects at
        /// least one table here unless its ePPPN is HRT.
        /// </summary>
        public TrafoCombinationsWR[] RelaisCombisWR;

        public eFlux Flux;

        public Kennzahlsuche KZS;

        /// <summary>
        /// These are public fields, so they can be swapped after construction. By default they
        /// return the constructor's fixed factors whatever vector group or phase is passed.
        /// </summary>
        public delKorr_kz_ph Korr_measTR_2_TR;
        public delKorr_kz_ph Korr_TR_2_VR;

        /// <summary>
        /// Defaults to 1 for every group and phase; _Korr_NominalRatio_SSd has the matching
        /// signature and can replace it.
        /// </summary>
        public delKorr_kz_ph Korr_NominalRatio;


        /// <summary>
        /// A combination measured by TR only: no WR tables (an empty list) and, unless given, no
        /// flux type and no vector group search.
        /// </summary>
        public TrafoCombinations(strWindingCombi WindingCombi, measTR2TR _FakRat, eTR2VR _FakTR2VR, RelaisCombination[] RelaisCombiTR, eFlux _flux = eFlux.unkn, Kennzahlsuche _KZS = null)
            : this(WindingCombi, _FakRat, _FakTR2VR, RelaisCombiTR, _flux, _KZS, Array.Empty<TrafoCombinationsWR>())
        {
        }

        /// <summary>
        /// Checks the winding combination and converts both enum codes into fixed factors. It then
        /// stores the remaining arguments as given, with arrays kept by reference, and installs the
        /// default delegates.
        /// </summary>
        public TrafoCombinations(strWindingCombi WindingCombi, measTR2TR _FakRat, eTR2VR _FakTR2VR, RelaisCombination[] RelaisCombiTR, eFlux _flux, Kennzahlsuche _KZS, TrafoCombinationsWR[] RelCombiWR)
        {
            this.WindingCombi = WindingCombi ?? throw new Exception("Winding Combi == null");

            // Korrektur gemessene TR nach angezeigte TR
            switch (_FakRat)
            {
                // Any code outside the listed cases, including an integer cast to the enum, throws
                // ArgumentOutOfRangeException instead of defaulting to 1.
                default:
                    throw new ArgumentOutOfRangeException(nameof(_FakRat), _FakRat, null);
                case measTR2TR._1_000: Fak_measuredTR_to_showedTR = 1; break;                  // ein Teil 
                // 2/3 and, below, 1/3 are literals rounded to 13 decimals, while 3/2 and 1/2 are
                // computed by division.
                case measTR2TR._0_666: Fak_measuredTR_to_showedTR = 0.6666666666667; break;    // 2 von 3
                case measTR2TR._1_500: Fak_measuredTR_to_showedTR = 3.0 / 2; break;            // 3 von 2
                case measTR2TR._2_000: Fak_measuredTR_to_showedTR = 2; break;                  // 2 von 1
                case measTR2TR._0_500: Fak_measuredTR_to_showedTR = 1.0 / 2; break;            // 1 von 2
                case measTR2TR._3_000: Fak_measuredTR_to_showedTR = 3; break;                  // Faktor 3
                case measTR2TR._0_333: Fak_measuredTR_to_showedTR = 0.3333333333333; break;    // 1 von 3
                case measTR2TR._0_577: Fak_measuredTR_to_showedTR = 0.5773502691896; break;    // 1 von sqrt(3)
            }

            // Korrektur angezeigte TR nach VR
            //......................................................
            switch (_FakTR2VR)
            {
                // Same rule as above: an undefined code throws. The literals are rounded, so
                // 1.732050807569 × 0.5773502691896 comes out close to 1 but not exactly 1.
                default:
                    throw new ArgumentOutOfRangeException(nameof(_FakTR2VR), _FakTR2VR, null);
                case eTR2VR._0_333: Fak_TR_to_VR = 0.3333333333333; break;
                case eTR2VR._0_577: Fak_TR_to_VR = 0.5773502691896; break; // 1 / sqrt(3)
                case eTR2VR._1_000: Fak_TR_to_VR = 1.0; break;
                case eTR2VR._1_732: Fak_TR_to_VR = 1.732050807569; break; // sqrt(3)
                case eTR2VR._3_000: Fak_TR_to_VR = 3.0; break;
            }

            this.RelaisCombiTR = RelaisCombiTR;
            Flux = _flux;
            KZS = _KZS;

            // Each lambda ignores its arguments and reads the readonly factor when called, so
            // every vector group and phase gets the same value until a caller replaces the
            // delegate.
            Korr_measTR_2_TR = (VectorGroups kz, char phases) => { return Fak_measuredTR_to_showedTR; };

            Korr_TR_2_VR = (VectorGroups kz, char phases) => { return Fak_TR_to_VR; }; ;

            Korr_NominalRatio = (VectorGroups kz, char phases) => { return 1; };

            RelaisCombisWR = RelCombiWR;
        }

        /// <summary>
        /// Always the reciprocal of whatever Korr_TR_2_VR currently returns, so replacing that
        /// delegate changes this result too. With eTR2VR._1_732 the result is 1 / 1.732050807569 ≈
        /// 0.57735. A delegate that returns 0 gives infinity, not an exception.
        /// </summary>
        public double Korr_VR_2_TR(VectorGroups Kennzahl, char Ph) { return 1 / Korr_TR_2_VR(Kennzahl, Ph); }

        /// <summary>
        /// Matches delKorr_kz_ph, so it can be assigned to a correction delegate. Groups 1 and 11
        /// return 0.8660254037845 for phase 'A' and its reciprocal 1.1547005383793332 for every
        /// other phase. All other groups, including Ukn, return 1.
        /// </summary>
        public static double _Korr_VR_2_TR_TT(VectorGroups Kennzahl, char Ph)
        {
            switch (Kennzahl.i)
            {
                default: return 1;
                case 1:
                case 11:
                    if (Ph == 'A')
                        return 0.8660254037845;
                    else
                        return 1.1547005383793332;
            }
        }

        /// <summary>
        /// Also matches delKorr_kz_ph; it halves the value for phase 'C' only and ignores the
        /// vector group.
        /// </summary>
        public static double _Korr_NominalRatio_SSd(VectorGroups Kennzahl, char Ph)
        {
            if (Ph == 'C')
                return 0.5;

            return 1;
        }

        /// <summary>
        /// Prints the primary id and secondary id separated by a colon.
        /// </summary>
        public override string ToString() { return $"{WindingCombi.TypPrim.PrimId}:{WindingCombi.TypSec.SecId}"; }

        public int Limbs
        {
            get { return WindingCombi.Limbs; }
        }

        public char[] Phases
        {
            get
            {
                return WindingCombi.ListAllPhases;
            }
        }

        /// <summary>
        /// Produces "[", then each entry's WindingCombi text followed by "-?" and separated by
        /// commas, then "]". An empty list gives "[]".
        /// </summary>
        public static string ListToString(List<TrafoCombinations> lst)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < lst.Count; ++i)
            {
                if (i > 0)
                    sb.Append(',');
                sb.AppendFormat("{0}-?", lst[i].WindingCombi);
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Lists the ePPPN tag of every WR table in array order, keeping duplicates. The list is
        /// empty for a combination built without WR tables.
        /// </summary>
        public List<ePPPN> GetAllPPxx()
        {
            List<ePPPN> pppn = new List<ePPPN>();
            foreach (TrafoCombinationsWR rc in RelaisCombisWR)
            {
                pppn.Add(rc.PN);
            }
            return pppn;
        }

        /// <summary>
        /// Returns the first WR table tagged with pppn, or null when there is none.
        /// </summary>
        public TrafoCombinationsWR? GetRelaisCombiWR(ePPPN pppn)
        {
            return RelaisCombisWR.FirstOrDefault(s => s.PN == pppn);
        }
    }

    /// <summary>
    /// Peldetix Trafo Combination = A kombination that is possible for creating PeldeTix Formulas with.
    /// </summary>
    public class TrafoCombinationsKZ
    {
        public VectorGroups VG { get; }

        public TrafoCombinations TrafoCombi { get; }
        /// <summary>
        /// Settable because the constructor without an ePPPN leaves it unset, for the caller to
        /// fill in.
        /// </summary>
        public TrafoCombinationsWR TrafoCombiWR { get; set; }

        /// <summary>
        /// Public mutable field: changing it later does not resolve TrafoCombiWR again, since that
        /// happens only in the constructor.
        /// </summary>
        public ePPPN PPPN;

        public readonly bool D13;

        public TrafoCombinationsKZ(TrafoCombinations trafocombi, VectorGroups vg, ePPPN pppn, bool d13)
        {
            VG = vg;
            TrafoCombi = trafocombi;
            PPPN = pppn;
            D13 = d13;
            // HRT skips this combination's own WR tables and asks TablesWR for the table of its
            // winding combination. Any other tag takes the first table with that PN, and if there
            // is none it falls back to the first table. If RelaisCombisWR is empty, First throws
            // InvalidOperationException.
            if (pppn == ePPPN.HRT)
                TrafoCombiWR = TablesWR.FindTrafoCombinationHRT(trafocombi.WindingCombi);
            else
                TrafoCombiWR = trafocombi.RelaisCombisWR.FirstOrDefault(s => s.PN == PPPN) ?? trafocombi.RelaisCombisWR.First();

        }


        /// <summary>
        /// Leaves PPPN as unkn and TrafoCombiWR unset, so code that reads TrafoCombiWR must assign
        /// it first or handle null.
        /// </summary>
        public TrafoCombinationsKZ(TrafoCombinations trafocombi, VectorGroups vg, bool d13)
        {
            _ = trafocombi.GetAllPPxx();
            VG = vg;
            TrafoCombi = trafocombi;
            PPPN = ePPPN.unkn;
            D13 = d13;
        }

        /// <summary>
        /// Combination text followed by the group number, in the form primary:secondary-group.
        /// </summary>
        public override string ToString()
        {
            return $"{TrafoCombi}-{VG}";
        }
    }
}
