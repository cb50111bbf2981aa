/*
 * Holds the demagnetisation relay tables for each supported winding family and the two lookups
 * that read them. Each table is a static TrafoCombinationsWR built when the type is initialised.
 * It pairs a winding combination, imported through the static using of strWindingCombi, with a
 * RelaisCombination array that has one entry per vector group, the remark "ok", an ePPPN tag and
 * eMag.Opt. FindTrafoCombinationDemag maps the primary and secondary winding text of a
 * strWindingCombi to one table. FindRelaisCombinationDemag calls it first and then scans that
 * table for the entry with the requested vector group and D13 flag. The tables are public statics
 * that are not readonly, so reassigning one changes what both lookups return.
 */
using System;
using static Peldetix.Device.TransformerTable.Transformer.strWindingCombi;

namespace Peldetix.Device.TransformerTable.Transformer;

public class TablesWRDemag
{
    #region Windings
    /// <summary>
    /// Six entries for the even vector groups 0 to 10, all with the same H and X relay codes,
    /// tagged ePPPN.xxPP.
    /// </summary>
    public static TrafoCombinationsWR CombiWRDemag_Y_y_
        = new(Combi_Y_y_, new[]{
                     new RelaisCombination(0, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false),
                     new RelaisCombination(2, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false),
                     new RelaisCombination(4, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false),
                     new RelaisCombination(6, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false),
                     new RelaisCombination(8, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false),
                     new RelaisCombination(10, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false)}, "ok", ePPPN.xxPP, eMag.Opt);

    /// <summary>
    /// Mirrors the table above for the odd vector groups 1 to 11, with the same relay codes and
    /// tag.
    /// </summary>
    public static TrafoCombinationsWR CombiWRDemag_Y_d_
        = new(Combi_Y_d_, new[]{ 
                     new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(3, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(7, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(9, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(11, RelaisCodeH.H1_H23, RelaisCodeX.XNullc,false,false)}, "ok", ePPPN.xxPP, eMag.Opt);

    //========================================================================================
    public static TrafoCombinationsWR CombiWRDemag_D_d_ = new(Combi_D_d_, new[]{ 
                     new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(0, RelaisCodeH.H1_H3, RelaisCodeX.XNullc,false,false){ D13 = true}, 
                     new RelaisCombination(2, RelaisCodeH.H1_H3, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(4, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(6, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(6, RelaisCodeH.H1_H3, RelaisCodeX.XNullc,false,false){ D13 = true}, 
                     new RelaisCombination(8, RelaisCodeH.H1_H3, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(10, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false)}, "ok", ePPPN.PPxx, eMag.Opt);

    /// <summary>
    /// Also covers only the odd groups, but the H code changes per group: H1_H3 for groups 1 and 7,
    /// and H1_H2 for groups 3, 5, 9 and 11. The table is tagged ePPPN.PPxx.
    /// </summary>
    public static TrafoCombinationsWR CombiWRDemag_D_y_= new(Combi_D_y_, new[]{ 
                     new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(3, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(7, RelaisCodeH.H1_H3, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(9, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false), 
                     new RelaisCombination(11, RelaisCodeH.H1_H2, RelaisCodeX.XNullc,false,false)}, "ok", ePPPN.PPxx, eMag.Opt);

    #endregion Windings

    #region single Phase
    
    /// <summary>
    /// Single-phase table: group 0 uses X1_X2 and group 6 the swapped X2_X1, tagged ePPPN.PPPP.
    /// </summary>
    public static TrafoCombinationsWR CombiWRDemag_S_xx = new(Combi_S_s_, new[] {
                     new RelaisCombination(0,RelaisCodeH.H1_H2,RelaisCodeX.X1_X2,false,false), 
                     new RelaisCombination(6,RelaisCodeH.H1_H2,RelaisCodeX.X2_X1,false,false)}, "ok", ePPPN.PPPP, eMag.Opt);

    #endregion Windings

    public static TrafoCombinationsWR? FindTrafoCombinationDemag(strWindingCombi wc)
    {
        // Both texts are upper-cased so that lowercase text such as "yn" or "d" still matches the
        // upper-case cases below.
        string PrimTyp = wc.TypPrim.PrimText.ToUpper();
        string SecTyp = wc.TypSec.SecText.ToUpper();

        // Primary Z and ZN share the delta branch, and an S or SA primary returns the single-phase
        // table whatever the secondary is. Example: primary "D" with secondary "yn" gives
        // CombiWRDemag_D_y_.
        switch (PrimTyp)
        {
            case "YN":
            case "Y":
                switch (SecTyp)
                {
                    case "Y":
                    case "YN":
                    case "YA":
                        return CombiWRDemag_Y_y_;
                    case "D":
                    case "Z":
                    case "ZN":
                        return CombiWRDemag_Y_d_;
                }
                break;

            case "SA":
            case "S":
                return CombiWRDemag_S_xx;

            case "ZN":
            case "D":
            case "Z":
                switch (SecTyp)
                {
                    case "Y":
                    case "YN":
                        return CombiWRDemag_D_y_;
                    case "D":
                    case "Z":
                    case "ZN":
                        return CombiWRDemag_D_d_;
                }
                break;
        }

        // Reached for any primary not listed, such as T, CT or 3P. It is also reached for a listed
        // primary whose secondary has no case, such as YA under a delta primary, so callers must
        // handle null.
        return null;
    }

    public static RelaisCombination? FindRelaisCombinationDemag(strWindingCombi wc, VectorGroups vg, bool D13 = false)
    {
        // A winding combination without a demag table ends the search here, before any entry is
        // examined.
        TrafoCombinationsWR? tc = FindTrafoCombinationDemag(wc);
        if (tc == null)
            return null;

        // Returns the first entry whose vector group and D13 flag both match. In the delta-delta
        // table groups 0 and 6 each appear twice, and only the D13 argument tells the two apart.
        // The second entry of each pair is explicitly set to D13 = true and uses H1_H3 instead of
        // H1_H2.
        foreach (RelaisCombination rc in tc.RelaisCombis)
        {
            if (vg == rc.Kennz && D13 == rc.D13)
                return rc;
        }
        return null;
    }


}
