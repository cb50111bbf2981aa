/*
 * Pairs a winding combination with a VectorGroups value and the RelaisCombination it came from, as
 * built by StandardBase.GetWindingCombiKZs, and formats such pairs as text.
 */
using System.Collections.Generic;
using System.Text;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class WindingCombiKZ
    {
        public strWindingCombi WindingCombi;
        public VectorGroups KZ;
        public RelaisCombination RC;

        public WindingCombiKZ(strWindingCombi WindingCombi, VectorGroups KZ, RelaisCombination RC)
        {
            this.WindingCombi = WindingCombi;
            this.KZ = KZ;
            this.RC = RC;
        }

        public override string ToString()
        {
            return $"{WindingCombi}-{KZ}";
        }

        /// <summary>
        /// Items are joined with commas and no spaces inside brackets; an empty list gives [].
        /// </summary>
        public static string ListToString(List<WindingCombiKZ> lst)
        {
            var sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < lst.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.AppendFormat("{0}-{1}", lst[i].WindingCombi, lst[i].KZ);
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
