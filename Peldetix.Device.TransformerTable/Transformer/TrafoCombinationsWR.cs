using System;
using System.Collections.Generic;
using System.Text;

namespace Peldetix.Device.TransformerTable.Transformer
{

    /// <summary>
    /// Peldetix Trafo Combination = A kombination that is possible for creating PeldeTix Formulas with.
    /// </summary>
    public class TrafoCombinationsWR
    {
        public strWindingCombi WindingCombi;

        public RelaisCombination[] RelaisCombis;

        public string Remark;

        public ePPPN PN;

        public eMag Mag;

        /// <summary>
        /// Peldetix Trafo Combination = A kombination that is possible for creating PeldeTix Formulas with.
        /// </summary>
        /// <param name="windingCombi"></param>
        /// <param name="relaisCombis"></param>
        /// <param name="remark"></param>
        /// <param name="pppn"></param>
        /// <exception cref="System.Exception"></exception>
        public TrafoCombinationsWR(strWindingCombi windingCombi, RelaisCombination[] relaisCombis, string remark, ePPPN pppn, eMag mag)
        {
            // A null winding combination throws; a null remark becomes an empty string.
            this.WindingCombi = windingCombi ?? throw new Exception("Winding Combi == null");
            RelaisCombis = relaisCombis;
            Remark = remark ?? string.Empty;
            PN = pppn;
            Mag = mag;
        }

        /// <summary>
        /// Formats as primary id, a colon, then secondary id, for example "D:d".
        /// </summary>
        public override string ToString() { return WindingCombi.TypPrim.PrimId + ":" + WindingCombi.TypSec.SecId; }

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

        public static string ListToString(List<TrafoCombinationsWR> lst)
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
    }
}
