/*
 * Holds one standard's table of transformer combinations and answers lookups against it. The
 * constructor copies the given array into the table. FindTrafoCombination, the filters and the KZ
 * queries all scan that table in order and match entries by their WindingCombi. The string-based
 * lookups first resolve names through strWindingCombi.Get, which throws when no such pairing
 * exists. Only then is the table searched, and that search yields null when the pairing is known
 * but absent here. WindingCombi_LineLine uses the same lookup to swap a YN or ZN winding for its
 * plain counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.Device.TransformerTable.Standard
{
    public class StandardBase
    {
        public string Name { get; set; }
        public string NameKurz { get; set; }
        public List<TrafoCombinations> TrafoTable { get; set; }

        public StandardBase(string NameKurz, string Name, TrafoCombinations[] tab)
        {
            this.Name = Name;
            this.NameKurz = NameKurz;
            // Copying into a new list means later changes to the passed array do not reach the
            // table; a null array throws here.
            TrafoTable = new List<TrafoCombinations>(tab);
        }

        #region TrafoConst / Table

        /// <summary>
        /// Returns the first entry whose WindingCombi equals the argument, or null. strWindingCombi
        /// has no Equals override, so this matches only the same instance, such as one taken from
        /// strWindingCombi.AllCombies.
        /// </summary>
        public TrafoCombinations FindTrafoCombination(strWindingCombi WSCombi)
        {
            foreach (var v in TrafoTable)
            {
                if (v.WindingCombi.Equals(WSCombi))
                {
                    return v;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search keyed by another entry's WindingCombi, so an entry from a different table
        /// maps onto this standard's entry for that pairing.
        /// </summary>
        public TrafoCombinations FindTrafoCombination(TrafoCombinations WSCombi)
        {
            foreach (var v in TrafoTable)
            {
                if (v.WindingCombi.Equals(WSCombi.WindingCombi))
                {
                    return v;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the live list, not a copy: adding or removing items through it changes this
        /// standard's table.
        /// </summary>
        public List<TrafoCombinations> GetTrafoCombinations()
        {
            return TrafoTable;
        }

        

        /// <summary>
        /// Keeps TrafoList order. An entry is added once no matter how often its pairing occurs in
        /// IncludeList, and an empty IncludeList yields an empty list.
        /// </summary>
        public List<TrafoCombinations> FilterTrafoCombinations(List<TrafoCombinations> TrafoList,
            ICollection<strWindingCombi> IncludeList)
        {
            var Lst = new List<TrafoCombinations>();

            foreach (var t in TrafoList)
            {
                if (IncludeList.Contains(t.WindingCombi)) Lst.Add(t);
            }

            return Lst;
        }

        public List<TrafoCombinations> GetTrafoCombinations(ICollection<strWindingCombi> IncludeList)
        {
            return FilterTrafoCombinations(TrafoTable, IncludeList);
        }

        public List<TrafoCombinations> GetTrafoCombinations(ICollection<strWinding> Prim, ICollection<strWinding> Sec)
        {
            // A null Prim or Sec leaves that side unfiltered, because GetCombies treats null as
            // any winding.
            return FilterTrafoCombinations(TrafoTable, strWindingCombi.GetCombies(Prim, Sec));
        }

        /// <summary>
        /// Adds one result per relay combination whose Kennz.i equals KZ, so one table entry can
        /// contribute several items or none.
        /// </summary>
        public List<WindingCombiKZ> GetWindingCombiKZs(ICollection<strWindingCombi> IncludeList, int KZ)
        {
            var lst = new List<WindingCombiKZ>();

            foreach (var v in FilterTrafoCombinations(TrafoTable, IncludeList))
            {
                foreach (var relco in v.RelaisCombiTR)
                {
                    if (relco.Kennz.i == KZ)
                    {
                        lst.Add(new WindingCombiKZ(v.WindingCombi, relco.Kennz, relco));
                    }
                }
            }

            return lst;
        }

        public List<WindingCombiKZ> GetWindingCombiKZs(List<TrafoCombinations> TrafoList, int KZ)
        {
            var lst = new List<WindingCombiKZ>();

            foreach (var v in TrafoList)
            {
                foreach (var relco in v.RelaisCombiTR)
                {
                    if (relco.Kennz.i == KZ)
                    {
                        lst.Add(new WindingCombiKZ(v.WindingCombi, relco.Kennz, relco));
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// Throws through strWindingCombi.Get when the names form no known pairing; returns null
        /// when the pairing exists but this table lacks it.
        /// </summary>
        public TrafoCombinations GetTrafoCombination(string TypPrim, string TypSec)
        {
            return FindTrafoCombination(strWindingCombi.Get(TypPrim, TypSec));
        }

        public TrafoCombinations WindingCombi_LineLine(TrafoCombinations combi)
        {
            // Upper-casing makes the match case-insensitive. Only YN and ZN are rewritten and
            // every other identifier passes through unchanged, so a YN with d entry is looked up
            // as Y with d.
            string Prim = combi.WindingCombi.TypPrim.PrimId.ToUpper();
            switch (Prim)
            {
                case "YN":
                    Prim = "Y";
                    break;
                case "ZN":
                    Prim = "Z";
                    break;
                default:
                    break;
            }

            string Sec = combi.WindingCombi.TypSec.SecId.ToUpper();
            switch (Sec)
            {
                case "YN":
                    Sec = "Y";
                    break;
                case "ZN":
                    Sec = "Z";
                    break;
                default:
                    break;
            }

            var x = FindTrafoCombination(strWindingCombi.Get(Prim, Sec));
            // Falls back to the input when this table has no entry for the plain pairing.
            if (x == null)
                return combi;
            return x;
        }

        #endregion TrafoConst / Table

        public override string ToString()
        {
            return NameKurz;
        }

        public string ToString(bool Kurz)
        {
            return Kurz ? NameKurz : Name;
        }
    }
}
