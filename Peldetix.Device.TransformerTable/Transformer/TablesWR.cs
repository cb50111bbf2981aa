/*
 * Builds, once during type initialization, a fixed catalogue of relay tables and binds each table
 * to a winding combination. Each RelaisCombination entry pairs a leading integer with an H-side
 * code and an X-side code. Each TrafoCombinationsWR wraps one such array together with a
 * strWindingCombi, a string, an ePPPN variant and an eMag value. Many public combinations pass the
 * same private array object, and a few reuse another combination's RelaisCombis, so the
 * initializers depend on C# running static fields in written order. AllHRT gathers the ePPPN.HRT
 * combinations, and FindTrafoCombinationHRT searches only that list.
 */
using System.Linq;

namespace Peldetix.Device.TransformerTable.Transformer
{
    /// <summary>
    /// Has no instance members. Callers either read a public static combination field directly or
    /// look one up through FindTrafoCombinationHRT. None of the fields is readonly, so the arrays
    /// and combinations are ordinary shared statics for the whole process.
    /// </summary>
    public class TablesWR
    {
        /// <summary>
        /// Six entries, one for each even leading value from 0 to 10. All of them use H1_H0 with
        /// XNullc, so they differ only in that integer. CombiWR_Yny__PNxx and CombiWR_Znd__PNxx
        /// both receive this same array object.
        /// </summary>
        static RelaisCombination[] T43e_PN_xx  = new RelaisCombination[]
        {
            new RelaisCombination(0, RelaisCodeH.H1_H0, RelaisCodeX.XNullc),
            new RelaisCombination(2, RelaisCodeH.H1_H0, RelaisCodeX.XNullc),
            new RelaisCombination(4, RelaisCodeH.H1_H0, RelaisCodeX.XNullc),
            new RelaisCombination(6, RelaisCodeH.H1_H0, RelaisCodeX.XNullc),
            new RelaisCombination(8, RelaisCodeH.H1_H0, RelaisCodeX.XNullc),
            new RelaisCombination(10, RelaisCodeH.H1_H0, RelaisCodeX.XNullc),

                  
        }

        ;
         

       /// <summary>
       /// Odd leading values 1 to 11 with a fixed H1_H0 code. The X codes run through all six
       /// ordered pairs of X1, X2 and X3, and values v and v+6 hold the same pair reversed. For
       /// example, 1 has X1_X2 and 7 has X2_X1, while 3 has X3_X2 and 9 has X2_X3. It is shared by
       /// CombiWR_Ynd__PNPP and CombiWR_Ynz__PNPP.
       /// </summary>
       static RelaisCombination[] WR_Yn_d__PPPP = new RelaisCombination[]
        {
            new RelaisCombination(1, RelaisCodeH.H1_H0, RelaisCodeX.X1_X2),
            new RelaisCombination(3, RelaisCodeH.H1_H0, RelaisCodeX.X3_X2),
            new RelaisCombination(5, RelaisCodeH.H1_H0, RelaisCodeX.X3_X1),
            new RelaisCombination(7, RelaisCodeH.H1_H0, RelaisCodeX.X2_X1),
            new RelaisCombination(9, RelaisCodeH.H1_H0, RelaisCodeX.X2_X3),
            new RelaisCombination(11, RelaisCodeH.H1_H0, RelaisCodeX.X1_X3),                         
        }
        ;
        /// <summary>
        /// Even-valued version of the same X rotation, with H1_H2 on the H side. 0 and 6 carry
        /// X1_X2 and X2_X1, 2 and 8 carry X3_X2 and X2_X3, and 4 and 10 carry X3_X1 and X1_X3. Four
        /// combinations pass this one array: the PPPP variants of Y_y, Y_yn, Yny and Ynyn.
        /// </summary>
        static RelaisCombination[] WR_Y__y__PPPP = new RelaisCombination[]
        {
            new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2),
            new RelaisCombination(2, RelaisCodeH.H1_H2, RelaisCodeX.X3_X2),
            new RelaisCombination(4, RelaisCodeH.H1_H2, RelaisCodeX.X3_X1),
            new RelaisCombination(6, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1),
            new RelaisCombination(8, RelaisCodeH.H1_H2, RelaisCodeX.X2_X3),
            new RelaisCombination(10, RelaisCodeH.H1_H2, RelaisCodeX.X1_X3),                         
        }
        
        ;

        /// <summary>
        /// Odd values with H1_H2 and XNullc throughout, so only the H side varies by entry.
        /// CombiWR_Y_d__PPxx is its only user. CombiWR_Y_z__PPxx builds an equal but separate array
        /// inline.
        /// </summary>
        static RelaisCombination[] T33o_PP_xx = new RelaisCombination[]
        {
            new RelaisCombination(1, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
            new RelaisCombination(3, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
            new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
            new RelaisCombination(7, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
            new RelaisCombination(9, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
            new RelaisCombination(11, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),	

        }
        ;

        /// <summary>
        /// Same odd values and X rotation as WR_Yn_d__PPPP, but with H1_H23 on the H side.
        /// WR_Y_z__xxPP, HRT_Y_d_ and the inline table of CombiWR_Y_z__xxPP hold equal entries as
        /// separate array objects. Editing this table therefore changes only CombiWR_Y_d__xxPP.
        /// </summary>
        static RelaisCombination[] T33o_xx_PP = new RelaisCombination[]
        {
            new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.X1_X2),
            new RelaisCombination(3, RelaisCodeH.H1_H23, RelaisCodeX.X3_X2),
            new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.X3_X1),
            new RelaisCombination(7, RelaisCodeH.H1_H23,  RelaisCodeX.X2_X1),
            new RelaisCombination(9, RelaisCodeH.H1_H23,  RelaisCodeX.X2_X3),
            new RelaisCombination(11, RelaisCodeH.H1_H23,  RelaisCodeX.X1_X3)	

        }

        ;

        /// <summary>
        /// Equal element for element to T33o_xx_PP, yet a distinct array. It is shared by
        /// CombiWR_Ynzn_XXPP and CombiWR_Y_zn_XXPP, so a change here affects both of them and
        /// nothing else.
        /// </summary>
        static RelaisCombination[] WR_Y_z__xxPP = new RelaisCombination[]
        {
            new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.X1_X2),
            new RelaisCombination(3, RelaisCodeH.H1_H23, RelaisCodeX.X3_X2),
            new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.X3_X1),
            new RelaisCombination(7, RelaisCodeH.H1_H23, RelaisCodeX.X2_X1),
            new RelaisCombination(9, RelaisCodeH.H1_H23, RelaisCodeX.X2_X3),
            new RelaisCombination(11, RelaisCodeH.H1_H23, RelaisCodeX.X1_X3),
        }

        ;

        /// <summary>
        /// Eight entries over six even values, because 0 and 6 each appear twice. In each pair the
        /// first entry uses H1_H2 and the second uses H1_H3 with two extra arguments, false and
        /// true, that no other entry here passes. So the leading integer alone does not pick a
        /// single entry in this table. Apart from the doubles, v and v+6 share the H code and
        /// reverse the X pair: 2 is H1_H3 X1_X2 and 8 is H1_H3 X2_X1. Shared by the PPPP variants
        /// of D_d, D_z, D_zn, Z_d and Znd.
        /// </summary>
        static RelaisCombination[] WR_D_d__PPPP = new RelaisCombination[]
        {
            new RelaisCombination(0,  RelaisCodeH.H1_H2, RelaisCodeX.X1_X2),
            new RelaisCombination(0, RelaisCodeH.H1_H3, RelaisCodeX.X1_X3, false, true),

            new RelaisCombination(2, RelaisCodeH.H1_H3, RelaisCodeX.X1_X2),
            new RelaisCombination(4, RelaisCodeH.H1_H2, RelaisCodeX.X3_X1),
            new RelaisCombination(6, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1),
            new RelaisCombination(6, RelaisCodeH.H1_H3, RelaisCodeX.X3_X1, false, true),

            new RelaisCombination(8, RelaisCodeH.H1_H3, RelaisCodeX.X2_X1),
            new RelaisCombination(10, RelaisCodeH.H1_H2, RelaisCodeX.X1_X3),
        }

        ;

        /// <summary>
        /// Odd values whose X code pairs X0 with X1 or X2 in either order, with H1_H3 or H1_H2 on
        /// the H side. Pairs v and v+6 keep the H code and swap the X order. For example, 1 is
        /// H1_H3 X1_X0 against 7 H1_H3 X0_X1, and 5 is H1_H2 X0_X1 against 11 H1_H2 X1_X0. Only
        /// CombiWR_Y_zn_XXPN uses it.
        /// </summary>
        static RelaisCombination[] WR_Y_zn_PPPN = new RelaisCombination[]
        {
            new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X0),
            new RelaisCombination(3, RelaisCodeH.H1_H3, RelaisCodeX.X0_X2),
            new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X0_X1),
            new RelaisCombination(7, RelaisCodeH.H1_H3,  RelaisCodeX.X0_X1),
            new RelaisCombination(9, RelaisCodeH.H1_H3,  RelaisCodeX.X2_X0),
            new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.X1_X0)
        }

        ;

        /// <summary>
        /// Carries exactly the X codes of WR_Y_zn_PPPN, value by value, but fixes the H side to
        /// H1_H0. CombiWR_Ynzn_PNPN is its only user.
        /// </summary>
        static RelaisCombination[] WR_Ynzn_PNPN = new RelaisCombination[]
        {
            new RelaisCombination(1, RelaisCodeH.H1_H0, RelaisCodeX.X1_X0),
            new RelaisCombination(3, RelaisCodeH.H1_H0, RelaisCodeX.X0_X2),
            new RelaisCombination(5, RelaisCodeH.H1_H0, RelaisCodeX.X0_X1),
            new RelaisCombination(7, RelaisCodeH.H1_H0,  RelaisCodeX.X0_X1),
            new RelaisCombination(9, RelaisCodeH.H1_H0,  RelaisCodeX.X2_X0),
            new RelaisCombination(11, RelaisCodeH.H1_H0,  RelaisCodeX.X1_X0)
        }

        ;

        /// <summary>
        /// The H codes rotate through H23_H1, H3_H12 and H2_H31, while X alternates between X1_X2
        /// and X2_X1. Values v and v+6 share the H code with the X pair reversed: 3 is H3_H12 X1_X2
        /// and 9 is H3_H12 X2_X1. Shared by CombiWR_Z_y__xxPP and CombiWR_Z_yn_xxPP.
        /// </summary>
        static RelaisCombination[] WR_Z_y__xxPP = new RelaisCombination[]
        {
            new RelaisCombination(1, RelaisCodeH.H23_H1, RelaisCodeX.X1_X2),
            new RelaisCombination(3, RelaisCodeH.H3_H12, RelaisCodeX.X1_X2),
            new RelaisCombination(5, RelaisCodeH.H2_H31, RelaisCodeX.X2_X1),
            new RelaisCombination(7, RelaisCodeH.H23_H1,  RelaisCodeX.X2_X1),
            new RelaisCombination(9, RelaisCodeH.H3_H12,  RelaisCodeX.X2_X1),
            new RelaisCombination(11, RelaisCodeH.H2_H31,  RelaisCodeX.X1_X2)
        }

        ;


        /// <summary>
        /// Returns the first AllHRT entry whose WindingCombi equals wc under ==, or the type's
        /// default value when none does. Only the combinations listed in AllHRT are searched. A
        /// winding such as Combi_Y_Ya, Combi_C_c_ or Combi_T_t_, which has no HRT entry, therefore
        /// always yields the default. Each strWindingCombi appears once in AllHRT, so list order
        /// never changes the result. For example, Combi_D_z_ finds CombiWR_D_z__HRT, whose table is
        /// HRT_D_d_.
        /// </summary>
        public static TrafoCombinationsWR FindTrafoCombinationHRT(strWindingCombi wc)
        {
            // Reading AllHRT is a static field access, so the type's field initializers have
            // finished before the query runs. FirstOrDefault then walks the array in order and
            // stops at the first match.
            return   AllHRT.FirstOrDefault(tr => tr.WindingCombi == wc);
        }

        /// <summary>
        /// Reads WR_D_d__PPPP, which is declared above it, so the array already exists when this
        /// initializer runs. In every TrafoCombinationsWR built here, the arguments after the table
        /// come in the same order: a string, an ePPPN value, then an eMag value.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_d__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_D_d_,  WR_D_d__PPPP, "✔️", ePPPN.PPPP , eMag.Opt);

        /// <summary>
        /// Builds its table inline, so no other field can pass the same array object. Over the odd
        /// values the H codes cycle H1_H3, H2_H3, H1_H2 and repeat from 7 on, with XNullc
        /// throughout. CombiWR_Z_y__PPxx holds an equal but separate array.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_y__PPxx = new TrafoCombinationsWR(strWindingCombi.Combi_D_y_, new RelaisCombination[]
     {
            new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.XNullc),
            new RelaisCombination(3, RelaisCodeH.H2_H3, RelaisCodeX.XNullc),
            new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
            new RelaisCombination(7, RelaisCodeH.H1_H3, RelaisCodeX.XNullc),
            new RelaisCombination(9, RelaisCodeH.H2_H3,  RelaisCodeX.XNullc),
            new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.XNullc)
     }
     ,
     "✔️", ePPPN.PPxx, eMag.Opt);


        /// <summary>
        /// Same H cycle as CombiWR_D_y__PPxx, with X1_X2 for 1, 3 and 11 and X2_X1 for 5, 7 and 9.
        /// As a result, v and v+6 differ only in X direction. Only CombiWR_D_y__PPPP uses it.
        /// CombiWR_Z_y__PPPP builds equal entries inline.
        /// </summary>
        static RelaisCombination[] WR_D_y__PPPP = new RelaisCombination[]
       {
            new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X2),
            new RelaisCombination(3, RelaisCodeH.H2_H3, RelaisCodeX.X1_X2),
            new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1),
            new RelaisCombination(7, RelaisCodeH.H1_H3,  RelaisCodeX.X2_X1),
            new RelaisCombination(9, RelaisCodeH.H2_H3,  RelaisCodeX.X2_X1),
            new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.X1_X2)
       }

       ;

        /// <summary>
        /// The H codes rotate H1_H23, H12_H3, H31_H2, and v and v+6 reverse the X pair: 1 is X1_X2
        /// and 7 is X2_X1. Shared by CombiWR_D_y__XXPP and CombiWR_D_yn_xxPP.
        /// </summary>
        static RelaisCombination[] WR_D_y__XXPP = new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.X1_X2),
                new RelaisCombination(3, RelaisCodeH.H12_H3, RelaisCodeX.X1_X2),
                new RelaisCombination(5, RelaisCodeH.H31_H2, RelaisCodeX.X2_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H23, RelaisCodeX.X2_X1),
                new RelaisCombination(9, RelaisCodeH.H12_H3,  RelaisCodeX.X2_X1),
                new RelaisCombination(11, RelaisCodeH.H31_H2,  RelaisCodeX.X1_X2)
            }
            
            ; 

        /// <summary>
        /// Fixed H1_H2 with the full odd-valued X rotation; it matches WR_Y__y__PPPP shifted from
        /// even to odd values. Six combinations share this one array, the PPPP variants of Y_d,
        /// Ynd, Y_z, Y_zn, Ynz and Ynzn, and all six pass eMag.NotOpt.
        /// </summary>
        static RelaisCombination[] WR_Y_d__PPPP = new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2),
                new RelaisCombination(3, RelaisCodeH.H1_H2, RelaisCodeX.X3_X2),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X3_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1),
                new RelaisCombination(9, RelaisCodeH.H1_H2, RelaisCodeX.X2_X3),
                new RelaisCombination(11, RelaisCodeH.H1_H2, RelaisCodeX.X1_X3)
            }

            ;

        /// <summary>
        /// Must stay below WR_D_y__XXPP. Static initializers run in written order, so if this line
        /// moved above it the constructor would receive the array field before it is assigned.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_y__XXPP = new TrafoCombinationsWR(strWindingCombi.Combi_D_y_, WR_D_y__XXPP, "✔️", ePPPN.xxPP , eMag.Opt);
        /// <summary>
        /// Passes the very same array object as the line above, labelled Combi_D_yn instead of
        /// Combi_D_y_.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_yn_xxPP = new TrafoCombinationsWR(strWindingCombi.Combi_D_yn, WR_D_y__XXPP, "✔️", ePPPN.xxPP , eMag.Opt);

        /// <summary>
        /// Inline table that keeps the D_y H cycle and pairs X1 with X0: X1_X0 for 1, 3 and 11 and
        /// X0_X1 for 5, 7 and 9. CombiWR_Z_yn_PPPN and CombiWR_Znyn_PPPN build equal but separate
        /// arrays.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_yn_PPPN = new TrafoCombinationsWR(strWindingCombi.Combi_D_yn,
            new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X0),
                new RelaisCombination(3, RelaisCodeH.H2_H3, RelaisCodeX.X1_X0),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X0_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H3,  RelaisCodeX.X0_X1),
                new RelaisCombination(9, RelaisCodeH.H2_H3,  RelaisCodeX.X0_X1),
                new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.X1_X0)
            }
        , "✔️", ePPPN.PPPN , eMag.Opt);
        /// <summary>
        /// The only Combi_D_y_ combination here that passes eMag.NotOpt; the PPxx, XXPP and HRT
        /// variants pass eMag.Opt.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_y__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_D_y_, WR_D_y__PPPP, "✔️", ePPPN.PPPP , eMag.NotOpt);



        /// <summary>
        /// Reuses WR_D_d__PPPP, so this winding inherits the doubled entries for 0 and 6 along with
        /// their extra false and true arguments.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_z__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_D_z_,  WR_D_d__PPPP, "✔️", ePPPN.PPPP , eMag.Opt);
        /// <summary>
        /// Same array object as CombiWR_D_z__PPPP and CombiWR_D_d__PPPP, under Combi_D_zn.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_zn_PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_D_zn,  WR_D_d__PPPP, "✔️", ePPPN.PPPP , eMag.Opt);


        /// <summary>
        /// Even values with H codes rotating H1_H23, H12_H3, H31_H2 and X codes pairing X1 with X0.
        /// Values v and v+6 keep the H code and swap the X order: 4 is H31_H2 X0_X1 and 10 is
        /// H31_H2 X1_X0.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_zn_xxPN = new TrafoCombinationsWR(strWindingCombi.Combi_D_zn,
           new RelaisCombination[]
               {
                new RelaisCombination(0, RelaisCodeH.H1_H23, RelaisCodeX.X1_X0),
                new RelaisCombination(2, RelaisCodeH.H12_H3, RelaisCodeX.X1_X0),
                new RelaisCombination(4, RelaisCodeH.H31_H2, RelaisCodeX.X0_X1),
                new RelaisCombination(6, RelaisCodeH.H1_H23,  RelaisCodeX.X0_X1),
                new RelaisCombination(8, RelaisCodeH.H12_H3,  RelaisCodeX.X0_X1),
                new RelaisCombination(10, RelaisCodeH.H31_H2,  RelaisCodeX.X1_X0)
               }

           , "✔️",  ePPPN.xxPN, eMag.Opt);



        /// <summary>
        /// Together with the next two lines and CombiWR_Y_d__HRT further down, gives Combi_Y_d_
        /// four combinations. Each is distinguished by its ePPPN value and uses a different array.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_d__PPxx = new TrafoCombinationsWR(strWindingCombi.Combi_Y_d_, T33o_PP_xx, "✔️", ePPPN.PPxx , eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Y_d__xxPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_d_, T33o_xx_PP, "✔️", ePPPN.xxPP , eMag.Opt);
        /// <summary>
        /// Uses the H1_H2 table with eMag.NotOpt, unlike the PPxx and xxPP variants above it, which
        /// pass eMag.Opt.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_d__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_d_, WR_Y_d__PPPP, "✔️", ePPPN.PPPP , eMag.NotOpt);
       

        /// <summary>
        /// Shares WR_Y_d__PPPP with CombiWR_Y_d__PPPP; only the strWindingCombi differs.
        /// </summary>
        static public  TrafoCombinationsWR CombiWR_Ynd__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Ynd_, WR_Y_d__PPPP, "✔️", ePPPN.PPPP , eMag.NotOpt);


        /// <summary>
        /// Uses the even-valued table WR_Y__y__PPPP, which is declared above.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_y__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_y_, WR_Y__y__PPPP, "✔️", ePPPN.PPPP , eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Y_yn_PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_yn, WR_Y__y__PPPP, "✔️", ePPPN.PPPP, eMag.Opt);

        /// <summary>
        /// Even values with H1_H23 throughout. The X side pairs X0 with X1, X2 or X3, and v and v+6
        /// swap the order. Only the two entries that use X3, values 4 and 10, pass an extra false
        /// argument; the other four omit it. CombiWR_Ynyn_PNPN repeats this X pattern with H1_H0.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_yn_xxPN = new TrafoCombinationsWR(strWindingCombi.Combi_Y_yn, 
           new RelaisCombination[]
               {
                new RelaisCombination(0,  RelaisCodeH.H1_H23, RelaisCodeX.X1_X0),
                new RelaisCombination(2, RelaisCodeH.H1_H23, RelaisCodeX.X0_X2),
                new RelaisCombination(4, RelaisCodeH.H1_H23, RelaisCodeX.X3_X0, false),
                new RelaisCombination(6, RelaisCodeH.H1_H23,  RelaisCodeX.X0_X1),
                new RelaisCombination(8, RelaisCodeH.H1_H23, RelaisCodeX.X2_X0),
                new RelaisCombination(10, RelaisCodeH.H1_H23,  RelaisCodeX.X0_X3, false)
               }

           , "✔️",  ePPPN.xxPN , eMag.Opt);

        /// <summary>
        /// Inline table equal to T33o_PP_xx, built as a separate array: odd values with H1_H2 and
        /// XNullc.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_z__PPxx = new TrafoCombinationsWR(strWindingCombi.Combi_Y_z_, new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
                new RelaisCombination(3, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
                new RelaisCombination(7, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
                new RelaisCombination(9, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
                new RelaisCombination(11, RelaisCodeH.H1_H2, RelaisCodeX.XNullc)
            }, "✔️", ePPPN.PPxx, eMag.Opt);

        /// <summary>
        /// Inline table equal to T33o_xx_PP and WR_Y_z__xxPP, built as a separate array, so changes
        /// to those fields do not reach this combination.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_z__xxPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_z_, new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H23, RelaisCodeX.X1_X2),
                new RelaisCombination(3, RelaisCodeH.H1_H23, RelaisCodeX.X3_X2),
                new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.X3_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H23,  RelaisCodeX.X2_X1),
                new RelaisCombination(9, RelaisCodeH.H1_H23,  RelaisCodeX.X2_X3),
                new RelaisCombination(11, RelaisCodeH.H1_H23,  RelaisCodeX.X1_X3)
            }, "✔️", ePPPN.xxPP , eMag.Opt);

        /// <summary>
        /// Reuses the H1_H2 odd-valued table with eMag.NotOpt, like the other PPPP variants built
        /// on WR_Y_d__PPPP.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_z__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_z_, WR_Y_d__PPPP, "✔️", ePPPN.PPPP , eMag.NotOpt);

        /// <summary>
        /// Combines WR_Y_zn_PPPN with ePPPN.xxPN. The variant stored comes from this argument, not
        /// from the table field's name.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_zn_XXPN = new TrafoCombinationsWR(strWindingCombi.Combi_Y_zn, WR_Y_zn_PPPN, "✔️", ePPPN.xxPN, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Y_zn_PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_zn, WR_Y_d__PPPP, "✔️", ePPPN.PPPP , eMag.NotOpt);

        /// <summary>
        /// Pairs the H1_H0 odd-valued table with ePPPN.PNPP. CombiWR_Ynz__PNPP passes the same
        /// array.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynd__PNPP = new TrafoCombinationsWR(strWindingCombi.Combi_Ynd_, WR_Yn_d__PPPP, "✔️", ePPPN.PNPP , eMag.Opt);
        /// <summary>
        /// Reuses T43e_PN_xx: six even entries, H1_H0 and XNullc.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Yny__PNxx = new TrafoCombinationsWR(strWindingCombi.Combi_Yny_, T43e_PN_xx, "✔️", ePPPN.PNxx , eMag.Opt);
        /// <summary>
        /// This and the next line share WR_Y__y__PPPP with the Y_y and Y_yn PPPP combinations.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Yny__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Yny_, WR_Y__y__PPPP, "✔️", ePPPN.PPPP , eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Ynyn_PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Ynyn, WR_Y__y__PPPP, "✔️", ePPPN.PPPP, eMag.Opt);


        /// <summary>
        /// Inline H1_H0 table whose X codes match CombiWR_Y_yn_xxPN entry for entry, including the
        /// extra false on the X3 entries for 4 and 10.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynyn_PNPN = new TrafoCombinationsWR(strWindingCombi.Combi_Ynyn,
           new RelaisCombination[]
               {
                new RelaisCombination(0, RelaisCodeH.H1_H0, RelaisCodeX.X1_X0),
                new RelaisCombination(2, RelaisCodeH.H1_H0, RelaisCodeX.X0_X2),
                new RelaisCombination(4, RelaisCodeH.H1_H0, RelaisCodeX.X3_X0, false),
                new RelaisCombination(6, RelaisCodeH.H1_H0,  RelaisCodeX.X0_X1),
                new RelaisCombination(8, RelaisCodeH.H1_H0, RelaisCodeX.X2_X0),

                new RelaisCombination(10, RelaisCodeH.H1_H0, RelaisCodeX.X0_X3, false)

               }

           , "✔️", ePPPN.PNPN , eMag.Opt);
         
        /// <summary>
        /// Same array object as CombiWR_Ynd__PNPP, labelled Combi_Ynz_.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynz__PNPP = new TrafoCombinationsWR(strWindingCombi.Combi_Ynz_, WR_Yn_d__PPPP, "✔️", ePPPN.PNPP, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Ynz__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Ynz_, WR_Y_d__PPPP, "✔️", ePPPN.PPPP, eMag.NotOpt);

        /// <summary>
        /// This and the next lines give Combi_Ynzn four combinations here, PPPP, XXPP, PNPN and
        /// HRT, each backed by a different array.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynzn_PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Ynzn, WR_Y_d__PPPP, "✔️", ePPPN.PPPP, eMag.NotOpt);
        static public TrafoCombinationsWR CombiWR_Ynzn_XXPP = new TrafoCombinationsWR(strWindingCombi.Combi_Ynzn, WR_Y_z__xxPP,  "✔️", ePPPN.xxPP, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Y_zn_XXPP = new TrafoCombinationsWR(strWindingCombi.Combi_Y_zn, WR_Y_z__xxPP,  "✔️", ePPPN.xxPP, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Ynzn_PNPN = new TrafoCombinationsWR(strWindingCombi.Combi_Ynzn, WR_Ynzn_PNPN,  "✔️", ePPPN.PNPN, eMag.Opt);

        /// <summary>
        /// Shares WR_D_d__PPPP, with its doubled 0 and 6 entries, with the D_d, D_z, D_zn and Znd
        /// PPPP combinations.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Z_d__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Z_d_, WR_D_d__PPPP,  "✔️", ePPPN.PPPP, eMag.Opt);

        /// <summary>
        /// Inline table equal to the one in CombiWR_D_y__PPxx but a separate object: odd values
        /// cycling H1_H3, H2_H3, H1_H2 with XNullc.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Z_y__PPxx = new TrafoCombinationsWR(strWindingCombi.Combi_Z_y_,
            new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.XNullc),
                new RelaisCombination(3, RelaisCodeH.H2_H3, RelaisCodeX.XNullc),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.XNullc),
                new RelaisCombination(7, RelaisCodeH.H1_H3,  RelaisCodeX.XNullc),
                new RelaisCombination(9, RelaisCodeH.H2_H3,  RelaisCodeX.XNullc),
                new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.XNullc)
            }, "✔️", ePPPN.PPxx , eMag.Opt);
        /// <summary>
        /// Shares WR_Z_y__xxPP with CombiWR_Z_yn_xxPP.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Z_y__xxPP = new TrafoCombinationsWR(strWindingCombi.Combi_Z_y_, WR_Z_y__xxPP,  "✔️", ePPPN.xxPP, eMag.Opt);

        /// <summary>
        /// Inline table equal to WR_D_y__PPPP. Its RelaisCombis is read by CombiWR_Z_yn_PPPP,
        /// CombiWR_Zny__PPPP and CombiWR_Znyn_PPPP. This field must therefore stay above all three,
        /// or their initializers would read it before it is constructed.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Z_y__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Z_y_,
            new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X2),
                new RelaisCombination(3, RelaisCodeH.H2_H3, RelaisCodeX.X1_X2),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H3, RelaisCodeX.X2_X1),
                new RelaisCombination(9, RelaisCodeH.H2_H3, RelaisCodeX.X2_X1),
                new RelaisCombination(11, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2)
            }, "✔️", ePPPN.PPPP , eMag.NotOpt);

        /// <summary>
        /// Inline table equal to the one in CombiWR_D_yn_PPPN: the D_y H cycle with X1_X0 for 1, 3
        /// and 11 and X0_X1 for 5, 7 and 9.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Z_yn_PPPN = new TrafoCombinationsWR(strWindingCombi.Combi_Z_yn,
            new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X0),
                new RelaisCombination(3, RelaisCodeH.H2_H3, RelaisCodeX.X1_X0),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X0_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H3, RelaisCodeX.X0_X1),
                new RelaisCombination(9, RelaisCodeH.H2_H3, RelaisCodeX.X0_X1),
                new RelaisCombination(11, RelaisCodeH.H1_H2, RelaisCodeX.X1_X0)
            },  "✔️", ePPPN.PPPN , eMag.Opt);

        /// <summary>
        /// Takes its table from CombiWR_Z_y__PPPP.RelaisCombis instead of from a private array. It
        /// relies on that field being initialized earlier in written order, which holds as long as
        /// it stays declared above this line.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Z_yn_PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Z_yn, CombiWR_Z_y__PPPP.RelaisCombis,  "✔️", ePPPN.PPPP , eMag.NotOpt);
        static public TrafoCombinationsWR CombiWR_Z_yn_xxPP = new TrafoCombinationsWR(strWindingCombi.Combi_Z_yn, WR_Z_y__xxPP,  "✔️", ePPPN.xxPP, eMag.Opt);


        /// <summary>
        /// Another user of WR_D_d__PPPP; it carries the doubled entries for 0 and 6.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Znd__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Znd_, WR_D_d__PPPP,  "✔️", ePPPN.PPPP , eMag.Opt);


        /// <summary>
        /// Reuses T43e_PN_xx, the array that CombiWR_Yny__PNxx also holds.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Znd__PNxx = new TrafoCombinationsWR(strWindingCombi.Combi_Znd_, T43e_PN_xx,  "✔️", ePPPN.PNxx , eMag.Opt);
        /// <summary>
        /// Like CombiWR_Z_yn_PPPP, reads the table of CombiWR_Z_y__PPPP and so must stay below it.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Zny__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Zny_, CombiWR_Z_y__PPPP.RelaisCombis,  "✔️", ePPPN.PPPP , eMag.NotOpt);

        /// <summary>
        /// Unlike most tables here, v and v+6 do not share an H code: 1 is H1_H0 X1_X2 while 7 is
        /// H1_H2 X2_X1. The X side alternates between X1_X2 and X2_X1. CombiWR_Znyn_PNPP reads this
        /// combination's RelaisCombis, so it must stay above that field.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Zny__PNPP = new TrafoCombinationsWR(strWindingCombi.Combi_Zny_,
            new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H0, RelaisCodeX.X1_X2),
                new RelaisCombination(3, RelaisCodeH.H0_H3, RelaisCodeX.X1_X2),
                new RelaisCombination(5, RelaisCodeH.H0_H2, RelaisCodeX.X2_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H2,  RelaisCodeX.X2_X1),
                new RelaisCombination(9, RelaisCodeH.H0_H3,  RelaisCodeX.X2_X1),
                new RelaisCombination(11, RelaisCodeH.H0_H2,  RelaisCodeX.X1_X2)
            }, "✔️", ePPPN.PNPP, eMag.Opt);

        /// <summary>
        /// Inline table equal to the PPPN tables of D_yn and Z_yn, held as its own array.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Znyn_PPPN = new TrafoCombinationsWR(strWindingCombi.Combi_Znyn, 
            new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X0),
                new RelaisCombination(3, RelaisCodeH.H2_H3, RelaisCodeX.X1_X0),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X0_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H3,  RelaisCodeX.X0_X1),
                new RelaisCombination(9, RelaisCodeH.H2_H3,  RelaisCodeX.X0_X1),
                new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.X1_X0)
            },  "✔️", ePPPN.PPPN , eMag.Opt);

        /// <summary>
        /// Reads RelaisCombis from CombiWR_Zny__PNPP, declared above, and records ePPPN.PNPP for
        /// Combi_Znyn.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Znyn_PNPP = new TrafoCombinationsWR(strWindingCombi.Combi_Znyn, CombiWR_Zny__PNPP.RelaisCombis , "✔️", ePPPN.PNPP , eMag.Opt);


        /// <summary>
        /// Reads the table of CombiWR_Z_y__PPPP, the third combination to do so.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Znyn_PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_Znyn, CombiWR_Z_y__PPPP.RelaisCombis, "✔️", ePPPN.PPPP , eMag.NotOpt);


        /// <summary>
        /// This group and the Ynya group below each hold a single entry with leading value 0. Their
        /// codes come from RelaisCodeHX in one or both positions, while the other positions use
        /// RelaisCodeH or RelaisCodeX. Each winding gets five variants: AH1H0_Rs_Rc, AH1H0_Rsc,
        /// AH1X1_Rsi, AX1X0_Rc_Ri and AX1X0_Rci.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_ya_AH1H0_Rs_Rc = new TrafoCombinationsWR(strWindingCombi.Combi_Y_Ya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYaH1H2_h1x1b, RelaisCodeHX.AYaH1H2_x3x1_) }, "✔️", ePPPN.AH1H0_Rs_Rc, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Y_ya_AH1H0_Rsc = new TrafoCombinationsWR(strWindingCombi.Combi_Y_Ya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYaH1H2_h1h3_, RelaisCodeX.XNullc) }, "✔️", ePPPN.AH1H0_Rsc, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Y_ya_AH1X1_Rsi = new TrafoCombinationsWR(strWindingCombi.Combi_Y_Ya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYaH1X1_h1x1b, RelaisCodeHX.AYaH1X1___x1_) }, "✔️", ePPPN.AH1X1_Rsi, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Y_ya_AX1X0_Rc_Ri = new TrafoCombinationsWR(strWindingCombi.Combi_Y_Ya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYaX1X2_h3h1_, RelaisCodeHX.AYaX1X2_x1h1b) }, "✔️", ePPPN.AX1X0_Rc_Ri, eMag.Opt);

        /// <summary>
        /// Sets the H side to HNullc and gives only an X-position code from RelaisCodeHX.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_ya_AX1X0_Rci = new TrafoCombinationsWR(strWindingCombi.Combi_Y_Ya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.HNullc, RelaisCodeHX.AYaX1X2_x1x3_) }, "✔️", ePPPN.AX1X0_Rci, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Ynya_AH1H0_Rs_Rc = new TrafoCombinationsWR(strWindingCombi.Combi_Ynya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYnaH1H0_h1x1b, RelaisCodeHX.AYnaH1H0_x0x1_) }, "✔️", ePPPN.AH1H0_Rs_Rc, eMag.Opt);

        /// <summary>
        /// Passes false and false explicitly after the two codes; the other single-entry Ynya
        /// tables pass no extra arguments.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynya_AH1H0_Rsc = new TrafoCombinationsWR(strWindingCombi.Combi_Ynya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H0, RelaisCodeX.XNullc, false, false) }, "✔️", ePPPN.AH1H0_Rsc, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Ynya_AX1X0_Rc_Ri = new TrafoCombinationsWR(strWindingCombi.Combi_Ynya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYnaX1X0_h0h1_, RelaisCodeHX.AYnaX1X0_x1h1b) }, "✔️", ePPPN.AX1X0_Rc_Ri, eMag.Opt);

        /// <summary>
        /// HNullc on the H side with the plain X1_X0 code, mirroring the HNullc entry of the Y_Ya
        /// group.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynya_AX1X0_Rci = new TrafoCombinationsWR(strWindingCombi.Combi_Ynya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.HNullc, RelaisCodeX.X1_X0) }, "✔️", ePPPN.AX1X0_Rci, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Ynya_AH1X1_Rsi = new TrafoCombinationsWR(strWindingCombi.Combi_Ynya,
            new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYnaH1X1_h1x1b, RelaisCodeHX.AYnaH1X1___x1_) }, "✔️", ePPPN.AH1X1_Rsi, eMag.Opt);

        /// <summary>
        /// Same five-variant scheme for Combi_S_sa, each with one entry at leading value 0, written
        /// on one line each.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_S_sa_AH1H0_Rs_Rc = new TrafoCombinationsWR(strWindingCombi.Combi_S_sa, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.ASa_H1H2_h1x2b, RelaisCodeHX.ASa_H1H2_x1x2_) }, "✔️", ePPPN.AH1H0_Rs_Rc, eMag.Opt);
        /// <summary>
        /// Records ePPPN.AH1H0_Rsc, the same variant the Y_Ya and Ynya Rsc entries use, with H1_H2
        /// and XNullc.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_S_sa_AH1H2_Rsc = new TrafoCombinationsWR(strWindingCombi.Combi_S_sa, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.XNullc), }, "✔️", ePPPN.AH1H0_Rsc, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_S_sa_AX1X0_Rc_Ri = new TrafoCombinationsWR(strWindingCombi.Combi_S_sa, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.ASaX1X2_h2h1_, RelaisCodeHX.ASaX1X2_x1h1b), }, "✔️", ePPPN.AX1X0_Rc_Ri, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_S_sa_AX1X0_Rci = new TrafoCombinationsWR(strWindingCombi.Combi_S_sa, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.HNull, RelaisCodeX.X1_X2) }, "✔️", ePPPN.AX1X0_Rci, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_S_sa_AH1X1_Rsi = new TrafoCombinationsWR(strWindingCombi.Combi_S_sa, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.ASaH1X1_h1x1b, RelaisCodeHX.ASaH1X1___x1_) }, "✔️", ePPPN.AH1X1_Rsi, eMag.Opt);



        /// <summary>
        /// Two entries, 0 and 6, with H1_H2 and the X pair reversed between them. CombiWR_S_s__HRT
        /// builds equal entries as a separate array.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_S_s__PPPP = new TrafoCombinationsWR(strWindingCombi.Combi_S_s_, new RelaisCombination[]
        {
            new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2),
               new RelaisCombination(6, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1)
        }, "✔️", ePPPN.PPPP, eMag.Opt);

        /// <summary>
        /// Same 0 and 6 layout as CombiWR_S_s__PPPP, but with the H1_H2fix code and the _sm X
        /// codes.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_S_sd = new TrafoCombinationsWR(strWindingCombi.Combi_S_sd, new RelaisCombination[]
        {
            new RelaisCombination(0, RelaisCodeH.H1_H2fix, RelaisCodeX.X1_X2_sm),
            new RelaisCombination(6,  RelaisCodeH.H1_H2fix, RelaisCodeX.X2_X1_sm)
        }, "ok", ePPPN.PPPP, eMag.Opt);

        /// <summary>
        /// Single entry at 0 with H1_H2 and X1_X2. CombiWR_C_cm differs from it only in using
        /// X1_X2fix and its string argument.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_C_c_ = new TrafoCombinationsWR(strWindingCombi.Combi_C_c_, new RelaisCombination[]
        {
            new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2)
        }, "ok", ePPPN.PPPP, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_C_cm = new TrafoCombinationsWR(strWindingCombi.Combi_C_cm, new RelaisCombination[]
        {
            new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2fix)
        }, "?", ePPPN.PPPP, eMag.Opt);

        /// <summary>
        /// Three entries, at leading values 0, 1 and 11, each with its own dedicated WR_TT H and X
        /// codes instead of the shared codes used elsewhere.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_T_t_ = new TrafoCombinationsWR(strWindingCombi.Combi_T_t_, new RelaisCombination[] {
          new RelaisCombination(0, RelaisCodeH.WR_TT0_H1_H2, RelaisCodeX.WR_TT0_X1_X2),
          new RelaisCombination(1, RelaisCodeH.WR_TT1_H1_H2, RelaisCodeX.WR_TT1_X1_X2),
          new RelaisCombination(11, RelaisCodeH.WR_TT11_H1_H23, RelaisCodeX.WR_TT11_X2_X3)
        }, "", ePPPN.PPPP, eMag.Opt);

        /// <summary>
        /// Four Combi_3P3p variants pass eMag.Unk. RH_PP and RX_PP carry identical entries and
        /// differ only in their ePPPN value, as do RH_PN and RX_PN.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_3P3P__RH_PP = new TrafoCombinationsWR(strWindingCombi.Combi_3P3p, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2) }, "!!", ePPPN.PST_RH_PP, eMag.Unk);
        static public TrafoCombinationsWR CombiWR_3P3P__RH_PN = new TrafoCombinationsWR(strWindingCombi.Combi_3P3p, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H0, RelaisCodeX.X1_X0) }, "!!", ePPPN.PST_RH_PN, eMag.Unk);
        static public TrafoCombinationsWR CombiWR_3P3P__RX_PP = new TrafoCombinationsWR(strWindingCombi.Combi_3P3p, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2) }, "!!", ePPPN.PST_RX_PP, eMag.Unk);
        static public TrafoCombinationsWR CombiWR_3P3P__RX_PN = new TrafoCombinationsWR(strWindingCombi.Combi_3P3p, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H0, RelaisCodeX.X1_X0) }, "!!", ePPPN.PST_RX_PN, eMag.Unk);
        /// <summary>
        /// Reuses the AYnaH1X1 codes of CombiWR_Ynya_AH1X1_Rsi with eMag.Opt.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_3P3P__RHX = new TrafoCombinationsWR(strWindingCombi.Combi_3P3p, new RelaisCombination[] { new RelaisCombination(0, RelaisCodeHX.AYnaH1X1_h1x1b, RelaisCodeHX.AYnaH1X1___x1_) }, "✔️", ePPPN.PST_RHX, eMag.Opt);
  

        /// <summary>
        /// Private HRT tables start here; each is used only by the HRT combinations below. This one
        /// has even values, a fixed H1_H23_S1_0 code and suffixed X codes. Between v and v+6 both
        /// the pair and the suffix reverse: 0 is X1_X23_S1_0 and 6 is X23_X1_S0_1.
        /// </summary>
        static private RelaisCombination[] HRT_Ynyn = new RelaisCombination[]
            {
                new RelaisCombination(0, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X1_X23_S1_0),
                new RelaisCombination(2, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X31_X2_S0_2),
                new RelaisCombination(4, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X3_X12_S3_0),
                new RelaisCombination(6, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X23_X1_S0_1),
                new RelaisCombination(8, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X2_X31_S2_0),
                new RelaisCombination(10, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X12_X3_S0_3),
            };
        /// <summary>
        /// Same H code and X order as HRT_Ynyn, but with the X codes lacking the suffix. Used only
        /// by CombiWR_Yny__HRT.
        /// </summary>
        static private RelaisCombination[] HRT_Yny_  = new RelaisCombination[]
            {
                new RelaisCombination(0, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X1_X23),
                new RelaisCombination(2, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X31_X2),
                new RelaisCombination(4, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X3_X12),
                new RelaisCombination(6, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X23_X1),
                new RelaisCombination(8, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X2_X31),
                new RelaisCombination(10, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X12_X3)
            };

        /// <summary>
        /// Odd values with H1_H23_S1_0 and the six-pair X rotation. It is shared by the Ynd, Ynz
        /// and Ynzn HRT combinations.
        /// </summary>
        static private RelaisCombination[] HRT_Ynd_ = new RelaisCombination[]
            {
			    new RelaisCombination(1, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X1_X2),
                new RelaisCombination(3, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X3_X2),
                new RelaisCombination(5, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X3_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X2_X1),
                new RelaisCombination(9, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X2_X3),
                new RelaisCombination(11, RelaisCodeH.H1_H23_S1_0, RelaisCodeX.X1_X3), 
            }
            ;

        /// <summary>
        /// Unsuffixed H1_H23 on the H side with the same X codes as HRT_Yny_.
        /// </summary>
        static private RelaisCombination[] HRT_Y_y_  = new RelaisCombination[]
            { 
                new RelaisCombination(0, RelaisCodeH.H1_H23, RelaisCodeX.X1_X23),
                new RelaisCombination(2, RelaisCodeH.H1_H23, RelaisCodeX.X31_X2),
                new RelaisCombination(4, RelaisCodeH.H1_H23, RelaisCodeX.X3_X12),
                new RelaisCombination(6, RelaisCodeH.H1_H23, RelaisCodeX.X23_X1),
                new RelaisCombination(8, RelaisCodeH.H1_H23, RelaisCodeX.X2_X31),
                new RelaisCombination(10, RelaisCodeH.H1_H23, RelaisCodeX.X12_X3), 
            }
            ;

        /// <summary>
        /// H1_H23 on the H side with the suffixed X codes of HRT_Ynyn.
        /// </summary>
        static private RelaisCombination[] HRT_Y_yn  = new RelaisCombination[]
        {
                new RelaisCombination(0, RelaisCodeH.H1_H23, RelaisCodeX.X1_X23_S1_0),
                new RelaisCombination(2, RelaisCodeH.H1_H23, RelaisCodeX.X31_X2_S0_2),
                new RelaisCombination(4, RelaisCodeH.H1_H23, RelaisCodeX.X3_X12_S3_0),
                new RelaisCombination(6, RelaisCodeH.H1_H23, RelaisCodeX.X23_X1_S0_1),
                new RelaisCombination(8, RelaisCodeH.H1_H23, RelaisCodeX.X2_X31_S2_0),
                new RelaisCombination(10, RelaisCodeH.H1_H23, RelaisCodeX.X12_X3_S0_3), 
            }
            
            ;

        /// <summary>
        /// Shared by the Y_d, Y_z and Y_zn HRT combinations; its entries equal T33o_xx_PP.
        /// </summary>
        static private RelaisCombination[] HRT_Y_d_  = new RelaisCombination[]
            {
                new RelaisCombination(1 ,RelaisCodeH.H1_H23, RelaisCodeX.X1_X2),
                new RelaisCombination(3, RelaisCodeH.H1_H23, RelaisCodeX.X3_X2),
                new RelaisCombination(5, RelaisCodeH.H1_H23, RelaisCodeX.X3_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H23,  RelaisCodeX.X2_X1),
                new RelaisCombination(9, RelaisCodeH.H1_H23,  RelaisCodeX.X2_X3),
                new RelaisCombination(11, RelaisCodeH.H1_H23,  RelaisCodeX.X1_X3) 

            }
            ;

        /// <summary>
        /// Odd values with H1_H3, except 5 and 11, which use H1_H2. The X codes are suffixed, and v
        /// and v+6 reverse them: 3 is X31_X2_S0_2 and 9 is X2_X31_S2_0. Shared by the D_yn, Z_yn
        /// and Znyn HRT combinations.
        /// </summary>
        static private RelaisCombination[] HRT_D_yn  = new RelaisCombination[]
            { 
                new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X23_S1_0),
                new RelaisCombination(3, RelaisCodeH.H1_H3, RelaisCodeX.X31_X2_S0_2),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X23_X1_S0_1),
                new RelaisCombination(7, RelaisCodeH.H1_H3,  RelaisCodeX.X23_X1_S0_1),
                new RelaisCombination(9, RelaisCodeH.H1_H3,  RelaisCodeX.X2_X31_S2_0),
                new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.X1_X23_S1_0)
            }
       
            ;

        /// <summary>
        /// Same layout as HRT_D_yn with the X codes lacking the suffix. It is shared by the D_y,
        /// Z_y and Zny HRT combinations.
        /// </summary>
        static private RelaisCombination[] HRT_D_y_  = new RelaisCombination[]
            {
                new RelaisCombination(1, RelaisCodeH.H1_H3, RelaisCodeX.X1_X23),
                new RelaisCombination(3, RelaisCodeH.H1_H3, RelaisCodeX.X31_X2),
                new RelaisCombination(5, RelaisCodeH.H1_H2, RelaisCodeX.X23_X1),
                new RelaisCombination(7, RelaisCodeH.H1_H3,  RelaisCodeX.X23_X1),
                new RelaisCombination(9, RelaisCodeH.H1_H3,  RelaisCodeX.X2_X31),
                new RelaisCombination(11, RelaisCodeH.H1_H2,  RelaisCodeX.X1_X23) 
            }
           
            ;

        /// <summary>
        /// Equal to WR_D_d__PPPP but a separate array, doubled 0 and 6 entries included. It is
        /// shared by five HRT combinations: D_d, D_z, D_zn, Z_d and Znd.
        /// </summary>
        static private RelaisCombination[] HRT_D_d_  = new RelaisCombination[]
            {
                new RelaisCombination(0,  RelaisCodeH.H1_H2, RelaisCodeX.X1_X2),
                new RelaisCombination(0, RelaisCodeH.H1_H3, RelaisCodeX.X1_X3, false, true),
                new RelaisCombination(2, RelaisCodeH.H1_H3, RelaisCodeX.X1_X2),
                new RelaisCombination(4, RelaisCodeH.H1_H2, RelaisCodeX.X3_X1),
                new RelaisCombination(6, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1),
                new RelaisCombination(6, RelaisCodeH.H1_H3, RelaisCodeX.X3_X1, false, true),
                new RelaisCombination(8, RelaisCodeH.H1_H3, RelaisCodeX.X2_X1),
                new RelaisCombination(10, RelaisCodeH.H1_H2, RelaisCodeX.X1_X3) 
            }
            ;

        /// <summary>
        /// Every ePPPN.HRT combination passes "ok" and eMag.Opt. Each must stay below its private
        /// table.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynyn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Ynyn, HRT_Ynyn,  "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Yny__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Yny_, HRT_Yny_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Ynd__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Ynd_, HRT_Ynd_, "ok", ePPPN.HRT, eMag.Opt);
        /// <summary>
        /// Ynz and Ynzn reuse HRT_Ynd_ instead of having tables of their own.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Ynz__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Ynz_, HRT_Ynd_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Ynzn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Ynzn, HRT_Ynd_, "ok", ePPPN.HRT,eMag.Opt);

        static public TrafoCombinationsWR CombiWR_Y_y__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Y_y_, HRT_Y_y_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Y_yn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Y_yn, HRT_Y_yn, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Y_d__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Y_d_, HRT_Y_d_, "ok", ePPPN.HRT, eMag.Opt);
        /// <summary>
        /// Y_z and Y_zn reuse HRT_Y_d_.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Y_z__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Y_z_, HRT_Y_d_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Y_zn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Y_zn, HRT_Y_d_, "ok", ePPPN.HRT, eMag.Opt);

        static public TrafoCombinationsWR CombiWR_D_yn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_D_yn, HRT_D_yn, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_D_y__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_D_y_, HRT_D_y_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_D_d__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_D_d_, HRT_D_d_, "ok", ePPPN.HRT, eMag.Opt);
        /// <summary>
        /// D_z and D_zn reuse HRT_D_d_, so they also carry its doubled entries.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_D_z__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_D_z_, HRT_D_d_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_D_zn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_D_zn, HRT_D_d_, "ok", ePPPN.HRT, eMag.Opt);

        /// <summary>
        /// The Z and Zn windings borrow the D tables: yn takes HRT_D_yn, y takes HRT_D_y_ and d
        /// takes HRT_D_d_.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_Z_yn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Z_yn, HRT_D_yn, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Z_y__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Z_y_, HRT_D_y_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Z_d__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Z_d_, HRT_D_d_, "ok", ePPPN.HRT, eMag.Opt);


        static public TrafoCombinationsWR CombiWR_Znyn_HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Znyn, HRT_D_yn, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Zny__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Zny_, HRT_D_y_, "ok", ePPPN.HRT, eMag.Opt);
        static public TrafoCombinationsWR CombiWR_Znd__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_Znd_, HRT_D_d_, "ok", ePPPN.HRT, eMag.Opt);

        /// <summary>
        /// The only HRT combination with an inline table: two entries, 0 and 6, with the X pair
        /// reversed.
        /// </summary>
        static public TrafoCombinationsWR CombiWR_S_s__HRT = new TrafoCombinationsWR(strWindingCombi.Combi_S_s_,
             new RelaisCombination[]
                 {
                new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2),
                new RelaisCombination(6,  RelaisCodeH.H1_H2, RelaisCodeX.X2_X1)
                 }

             ,
             "ok", ePPPN.HRT, eMag.Opt);

        /// <summary>
        /// Lists 22 combinations, one for each distinct strWindingCombi, and is the only data
        /// FindTrafoCombinationHRT searches. A new HRT combination has to be added here to be
        /// found, and declared above this field so its value is set when the array is filled.
        /// Otherwise the slot receives the field before it is assigned.
        /// </summary>
        static public TrafoCombinationsWR[] AllHRT ={
        CombiWR_Ynyn_HRT,
        CombiWR_Yny__HRT,
        CombiWR_Ynd__HRT,
        CombiWR_Ynz__HRT,
        CombiWR_Ynzn_HRT,
        CombiWR_Y_y__HRT,
        CombiWR_Y_yn_HRT,
        CombiWR_Y_d__HRT,
        CombiWR_Y_z__HRT,
        CombiWR_Y_zn_HRT,

        CombiWR_D_yn_HRT,
        CombiWR_D_y__HRT,
        CombiWR_D_d__HRT,
        CombiWR_D_z__HRT,
        CombiWR_D_zn_HRT,

        CombiWR_Z_yn_HRT,

        CombiWR_Z_y__HRT,
        CombiWR_Z_d__HRT,
	
        CombiWR_Znyn_HRT,
        CombiWR_Zny__HRT,
       	CombiWR_Znd__HRT,
	
        CombiWR_S_s__HRT
    };
    }
}
