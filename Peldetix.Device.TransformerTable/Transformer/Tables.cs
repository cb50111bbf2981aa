/*
 * Builds a fixed catalogue of transformer winding configurations as public static
 * TrafoCombinations objects, and at the end gathers them into the TrafoConstIEC array. Each entry
 * is built once from these parts: a winding-combination string, a measTR2TR value and an eTR2VR
 * value, an array of RelaisCombination items, an eFlux value, a Kennzahlsuche value and a list of
 * resistance combinations taken from TablesWR. Each RelaisCombination pairs an integer with an
 * H-side and an X-side relay code and two flags. Kennzahlsuche is null only for GenMA_Combi_Y_ya
 * and GenMA_Combi_Ynya. Six entries (Ynz_, Ynzn, Z_yn, Znyn, Zny_ and Znd_) do not declare their
 * own relay array; they pass in an earlier entry's RelaisCombiTR. C# runs static field
 * initializers in textual order, so every entry that is read this way, and every member of
 * TrafoConstIEC, must stay declared above the field that reads it, or that field sees null.
 */
using System;

namespace Peldetix.Device.TransformerTable.Transformer
{
    /// <summary>
    /// Has only static members, so no instance is ever created, and all the initializers below run
    /// in declaration order no later than the first access to any field. In most relay arrays the
    /// first argument steps by two: over 0 to 10 in some entries, and over 1 to 11 in others.
    /// GenMA_Combi_T_t_ uses 0, 1 and 11 instead. In GenMA_Combi_D_d_, GenMA_Combi_D_zn,
    /// GenMA_Combi_D_z_ and GenMA_Combi_Z_d_, the numbers 0 and 6 each appear twice, and the second
    /// copy is the one whose last flag is true. TrafoConstIEC lists each of the thirty entries
    /// exactly once. Its order differs from the declaration order, so an entry's position in the
    /// array does not match its place in the file.
    /// </summary>
    public class Tables
    {
        #region Variablen / Deklarationen
        public static Version VersionTable = new Version(3, 7, 0, 0);
        #endregion

        #region Schaltgruppenvarianten und Relaiscodes zuweisen TrafoCombinationsMethode
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Ynyn working
         * Updated: @Combiliste       0/2 R3 Werte geändert
         *                            4/6 R2 neu berechnet
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Ynyn = new TrafoCombinations(strWindingCombi.Combi_Ynyn,  // Combi-String
                                                                                 measTR2TR._1_000, // Fine Adjust
                                                                                 eTR2VR._1_000, // VR 2 TR
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(0 ,RelaisCodeH.H1_H0, RelaisCodeX.X1_X0 , true , false),  //P
                            new RelaisCombination(2 ,RelaisCodeH.H1_H0, RelaisCodeX.X0_X2 , false, false),  // N R1=0,50 R2=0,75
                            new RelaisCombination(4 ,RelaisCodeH.H1_H0, RelaisCodeX.X3_X0 , false, false),  // P
                            new RelaisCombination(6 ,RelaisCodeH.H1_H0, RelaisCodeX.X0_X1 , true , false),  //P
                            new RelaisCombination(8 ,RelaisCodeH.H1_H0, RelaisCodeX.X2_X0 , false, false),  // N R1=0,50 R2=0,75
                            new RelaisCombination(10,RelaisCodeH.H1_H0, RelaisCodeX.X0_X3 , false, false) }, // P
                        eFlux._1P_0M5_0M5_, // Flux zwingen
                        Kennzahlsuche.KZS_YN_yn, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandscombinationen
                            TablesWR.CombiWR_Ynyn_PPPP,
                            TablesWR.CombiWR_Ynyn_PNPN });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Y_y_   working
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Y_y_ = new TrafoCombinations(strWindingCombi.Combi_Y_y_, // Combi-String
                                                                                 measTR2TR._1_000, // Fine Adjust
                                                                                 eTR2VR._1_000, // VR 2 TR
                                                                                 new RelaisCombination[]
                        {
                            new RelaisCombination(0 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X3 ,true ,false),   // P R1=0.50 R3=0.25
                            new RelaisCombination(2 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X2 ,false,false),   // N R2=0.75
                            new RelaisCombination(4 ,RelaisCodeH.H1_H3 , RelaisCodeX.X3_X2 ,false,false),   // P R1=0.50 R3=0.25
                            new RelaisCombination(6 ,RelaisCodeH.H1_H3 , RelaisCodeX.X3_X1 ,true ,false),   // P R1=0.50 R3=0.25
                            new RelaisCombination(8 ,RelaisCodeH.H1_H3 , RelaisCodeX.X2_X1 ,false,false),   // N R2=0,75
                            new RelaisCombination(10,RelaisCodeH.H1_H3 , RelaisCodeX.X2_X3 ,false,false)    // N R2=0,75
                        }, // Elemente der Combiliste
                        eFlux._1P_1M_0, // Flux zwingen
                        Kennzahlsuche.KZS_Y__y_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] // Widerstandskombinationen
                        {
                            TablesWR.CombiWR_Y_y__PPPP
                        });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Yny_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Yny_ = new TrafoCombinations(strWindingCombi.Combi_Yny_, // Combi-String
                                                                                 measTR2TR._1_000, // Fine Adjust
                                                                                 eTR2VR._1_000, // VR 2 TR
                                                                                 new RelaisCombination[]
                        {
                            new RelaisCombination(0 ,RelaisCodeH.H1_H30 , RelaisCodeX.X1_X3 ,true ,false),  // P R1=0.50 R3=0.25
                            new RelaisCombination(2 ,RelaisCodeH.H1_H30 , RelaisCodeX.X1_X2 ,false,false),  // N R2=0.75
                            new RelaisCombination(4 ,RelaisCodeH.H1_H30 , RelaisCodeX.X3_X2 ,false,false),  // P R1=0.50 R3=0.25
                            new RelaisCombination(6 ,RelaisCodeH.H1_H30 , RelaisCodeX.X3_X1 ,true ,false),  // P R1=0.50 R3=0.25
                            new RelaisCombination(8 ,RelaisCodeH.H1_H30 , RelaisCodeX.X2_X1 ,false,false),  // N R2=0,75
                            new RelaisCombination(10,RelaisCodeH.H1_H30 , RelaisCodeX.X2_X3 ,false,false)   // N R2=0,75
                        }, // Elemente der Combiliste
                        eFlux._1P_1M_0, // Flux zwingen
                        Kennzahlsuche.KZS_Y__y_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] // Widerstandskombinationen
                        {
                            TablesWR.CombiWR_Yny__PPPP,
                            TablesWR.CombiWR_Yny__PNxx
                        });
        
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Ynd_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Ynd_ = new TrafoCombinations(strWindingCombi.Combi_Ynd_, 
                                                                                 measTR2TR._1_000, 
                                                                                 eTR2VR._1_732, 
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(1 ,RelaisCodeH.H1_H0 , RelaisCodeX.X1_X2 ,true ,false),
                            new RelaisCombination(3 ,RelaisCodeH.H1_H0 , RelaisCodeX.X3_X2 ,false,false),
                            new RelaisCombination(5 ,RelaisCodeH.H1_H0 , RelaisCodeX.X3_X1 ,true ,false),
                            new RelaisCombination(7 ,RelaisCodeH.H1_H0 , RelaisCodeX.X2_X1 ,true ,false),   // Negativ R1=0,5/R2=0,25
                            new RelaisCombination(9 ,RelaisCodeH.H1_H0 , RelaisCodeX.X2_X3 ,false,false),   // Negativ R1=0,5/R2=0,25
                            new RelaisCombination(11,RelaisCodeH.H1_H0 , RelaisCodeX.X1_X3 ,true ,false) }, // Negativ R1=0,5/R2=0,25
                        eFlux._1P_0M5_0M5_, // Flux zwingen
                        Kennzahlsuche.KZS_YN_d_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandscombinationen
                            TablesWR.CombiWR_Ynd__PNPP, // 5/7/9    R2_1=0,5/R2_2=.25  R2_1=0,25/R2_2=.75  R2_1=0,25/R2_2=.25 andersrum P/N
                            TablesWR.CombiWR_Ynd__PPPP }); // R2_1=0,25/R2_2=.75   R2_1=0,25/R2_2=.75   R2_1=0,25/R2_2=.25
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Y_d_ working
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Y_d_ = new TrafoCombinations(strWindingCombi.Combi_Y_d_,
                                                                                 measTR2TR._1_500,
                                                                                 eTR2VR._1_732,
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(1 ,RelaisCodeH.H1_H23, RelaisCodeX.X1_X2,  true ,false),
                            new RelaisCombination(3 ,RelaisCodeH.H1_H23, RelaisCodeX.X3_X2,  false,false),  // Negativ -//- Code 17
                            new RelaisCombination(5 ,RelaisCodeH.H1_H23, RelaisCodeX.X3_X1,  true ,false),
                            new RelaisCombination(7 ,RelaisCodeH.H1_H23, RelaisCodeX.X2_X1,  true ,false),
                            new RelaisCombination(9 ,RelaisCodeH.H1_H23, RelaisCodeX.X2_X3,  false,false),  // Negativ -//- Code 17
                            new RelaisCombination(11,RelaisCodeH.H1_H23, RelaisCodeX.X1_X3,  true ,false) }, // Negativ R1_0,5/R2_25
                        eFlux._1P_0M5_0M5_,
                        Kennzahlsuche.KZS_Y__d_,    // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandscombinationen
                            TablesWR.CombiWR_Y_d__PPxx, // Element 3 negativ, Element 9 negativ
                            TablesWR.CombiWR_Y_d__xxPP, // Element 3 negativ, Element 9 negativ
                            TablesWR.CombiWR_Y_d__PPPP }); // alles Positiv
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Y_yn
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Y_yn = new TrafoCombinations(strWindingCombi.Combi_Y_yn,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[]
                        {
                            new RelaisCombination(0 ,RelaisCodeH.H1_H3,  RelaisCodeX.X1_X30,  true ,false),    // P R1=0.50 R3=0.25
                            new RelaisCombination(2 ,RelaisCodeH.H1_H3,  RelaisCodeX.X1_X20, false ,false),    // N R2=0.75
                            new RelaisCombination(4 ,RelaisCodeH.H1_H3,  RelaisCodeX.X3_X20,  false,false),    // P R1=0.50 R3=0.25
                            new RelaisCombination(6 ,RelaisCodeH.H1_H3,  RelaisCodeX.X3_X10,  true ,false),
                            new RelaisCombination(8 ,RelaisCodeH.H1_H3,  RelaisCodeX.X2_X10,  false,false),    // N R2=0,75
                            new RelaisCombination(10,RelaisCodeH.H1_H3,  RelaisCodeX.X2_X30,  false,false) },  // P R1=0.50 R3=0.25
                        eFlux._1P_1M_0,
                        Kennzahlsuche.KZS_Y__y_,
                        new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Y_yn_PPPP,
                            TablesWR.CombiWR_Y_yn_xxPN });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_D_yn working
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_D_yn = new TrafoCombinations(strWindingCombi.Combi_D_yn,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._0_577,
                                                                                 new RelaisCombination[]
                        {
                            new RelaisCombination(1 ,RelaisCodeH.H1_H3,  RelaisCodeX.X1_X0,  true ,false),     // P R1=0.50 R3=0.25
                            new RelaisCombination(3 ,RelaisCodeH.H2_H3,  RelaisCodeX.X1_X0, false ,false),     // N R2=0.75
                            new RelaisCombination(5 ,RelaisCodeH.H1_H2,  RelaisCodeX.X0_X1,  true ,false),     // P R1=0.50 R3=0.25
                            new RelaisCombination(7 ,RelaisCodeH.H1_H3,  RelaisCodeX.X0_X1,  true ,false),     // P R1=0.50 R3=0.25 - Negativ PNPP
                            new RelaisCombination(9 ,RelaisCodeH.H2_H3,  RelaisCodeX.X0_X1, false ,false),     // N R2=0,75
                            new RelaisCombination(11,RelaisCodeH.H1_H2,  RelaisCodeX.X1_X0,  true ,false) },   // P R1=0.50 R3=0.25
                        eFlux._1P_0M5_0M5_,
                        Kennzahlsuche.KZS_D__y_,
                        new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_D_yn_PPPN, // P R1=0.50 R3=0.25 - Negativ Element 7 Negativ
                            TablesWR.CombiWR_D_yn_xxPP, // P R1=0.50 R3=0.25 - Negativ Element 7 Positiv
                            TablesWR.CombiWR_D_y__PPPP });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_D_d_ working
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_D_d_ = new TrafoCombinations(strWindingCombi.Combi_D_d_, // Combi-String
                                                                                 measTR2TR._1_000, // Fine Adjust
                                                                                 eTR2VR._1_000, // VR 2 TR
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(0 ,RelaisCodeH.H1_H2 , RelaisCodeX.X1_X2 ,true , false),     // P R1=1,0 R2/R3=0
                            new RelaisCombination(0 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X3 ,true , true),      // P R1=1,0 R2/R3=0
                            new RelaisCombination(2 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X2 ,true , false),     // P R1=0,5 R2/R3=0,25
                            new RelaisCombination(4 ,RelaisCodeH.H1_H2 , RelaisCodeX.X3_X1 ,true , false),     // P
                            new RelaisCombination(6 ,RelaisCodeH.H1_H2 , RelaisCodeX.X2_X1 ,true , false),     // P
                            new RelaisCombination(6 ,RelaisCodeH.H1_H3 , RelaisCodeX.X3_X1 ,true , true),      // P
                            new RelaisCombination(8 ,RelaisCodeH.H1_H3 , RelaisCodeX.X2_X1 ,true , false),     // P R1=0,5 R2/R3=0,25
                            new RelaisCombination(10,RelaisCodeH.H1_H2 , RelaisCodeX.X1_X3 ,true , false) },   // P R1=0 R2/R3=0,75
                        eFlux._1P_0M5_0M5_, // Flux zwingen
                        Kennzahlsuche.KZS_D__d_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandskombinationen
                            TablesWR.CombiWR_D_d__PPPP });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_D_y_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_D_y_ = new TrafoCombinations(strWindingCombi.Combi_D_y_, // Combistring
                                                                                 measTR2TR._1_000, // Fine Adjust
                                                                                 eTR2VR._0_577, // VR 2 TR 1/√3
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(1 ,RelaisCodeH.H1_H23, RelaisCodeX.X1_X3 ,true, false),   // Versuch P R1=0.50 R3=0.25
                            new RelaisCombination(3 ,RelaisCodeH.H12_H3, RelaisCodeX.X1_X3 ,false ,false),  // Negativ -//- Code 18
                            new RelaisCombination(5 ,RelaisCodeH.H31_H2, RelaisCodeX.X3_X1 ,true ,false),   // Versuch P R1=0.50 R3=0.25
                            new RelaisCombination(7 ,RelaisCodeH.H1_H23, RelaisCodeX.X3_X1 ,true ,false),   // Versuch P R1=0.50 R3=0.25
                            new RelaisCombination(9 ,RelaisCodeH.H12_H3, RelaisCodeX.X3_X1 ,false ,false),  // Negativ -//- Code 18
                            new RelaisCombination(11,RelaisCodeH.H31_H2, RelaisCodeX.X1_X3 ,true ,false) },  // Versuch P R1=0.50 R3=0.25
                        eFlux._1P_1M_0,
                        Kennzahlsuche.KZS_D__y_,
                        new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_D_y__PPxx, // Element 3 Negativ / Element 9 Positiv
                            TablesWR.CombiWR_D_y__XXPP, // Element 3 Negativ / Element 9 Negativ
                            TablesWR.CombiWR_D_y__PPPP });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_D_zn
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_D_zn = new TrafoCombinations(strWindingCombi.Combi_D_zn,
                                                                                 measTR2TR._0_500,
                                                                                 eTR2VR._0_333,
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(0 ,RelaisCodeH.H1_H23,  RelaisCodeX.X1_X0,  true ,false),  // Versuch P R1=0.25 R3=0,25/0
                            new RelaisCombination(0 ,RelaisCodeH.H1_H23,  RelaisCodeX.X1_X0,  true ,true),   // Versuch P R1=0.25 R3=0,25/0
                            new RelaisCombination(2 ,RelaisCodeH.H1_H23,  RelaisCodeX.X0_X2,  true ,false),  // P R1=0.25 R3=0.25/0.25
                            new RelaisCombination(4 ,RelaisCodeH.H1_H23,  RelaisCodeX.X3_X0,  true ,false),  // P R1=0.25 R3=0.25/0.25
                            new RelaisCombination(6 ,RelaisCodeH.H1_H23,  RelaisCodeX.X0_X1,  true ,false),  // Versuch P R1=0.75 R3=0,25/0.25 Vers.:Negativ
                            new RelaisCombination(6 ,RelaisCodeH.H1_H23,  RelaisCodeX.X0_X1,  true ,true),   // Versuch P R1=0.75 R3=0,25/0.25 Versiv:Negativ
                            new RelaisCombination(8 ,RelaisCodeH.H1_H23,  RelaisCodeX.X2_X0,  true ,false),  // P R1=0.25 R3=0.25/0.25
                            new RelaisCombination(10,RelaisCodeH.H1_H23,  RelaisCodeX.X0_X3,  true ,false) },  // P R1=0.25 R3=0.25/0.25
                        eFlux._1P_1M_0,
                        Kennzahlsuche.KZS_D__z_,
                        new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_D_zn_PPPP,
                            TablesWR.CombiWR_D_zn_xxPN });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_D_z_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_D_z_ = new TrafoCombinations(strWindingCombi.Combi_D_z_,
                                                                                 measTR2TR._0_333,
                                                                                 eTR2VR._0_333,
                                                                                 new RelaisCombination[]{
                            new RelaisCombination(0 ,RelaisCodeH.H1_H2 , RelaisCodeX.X1_X2 ,true , false),     // PPPP
                            new RelaisCombination(0 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X3 ,true , true),      // PPPP
                            new RelaisCombination(2 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X2 ,true , false),     // PPPP
                            new RelaisCombination(4 ,RelaisCodeH.H1_H2 , RelaisCodeX.X3_X1 ,true , false),     // PPPP
                            new RelaisCombination(6 ,RelaisCodeH.H1_H2 , RelaisCodeX.X2_X1 ,true , false),     // PPPP
                            new RelaisCombination(6 ,RelaisCodeH.H1_H3 , RelaisCodeX.X3_X1 ,true , true),      // PPPP
                            new RelaisCombination(8 ,RelaisCodeH.H1_H3 , RelaisCodeX.X2_X1 ,true , false),     // PPPP
                            new RelaisCombination(10,RelaisCodeH.H1_H2 , RelaisCodeX.X1_X3 ,true , false) },   // PPPP
                        eFlux.unkn, // Flux zwingen
                        Kennzahlsuche.KZS_D__z_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandskombinationen
                            TablesWR.CombiWR_D_z__PPPP });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Y_z_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Y_z_ = new TrafoCombinations(strWindingCombi.Combi_Y_z_, // Combi-String
                                                                                 measTR2TR._0_500, // Fine Adjust
                                                                                 eTR2VR._0_577, // VR 2 TR
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(1 ,RelaisCodeH.H1_H23, RelaisCodeX.X1_X2 ,true ,false),    // P WR1=0.5/0
                            new RelaisCombination(3 ,RelaisCodeH.H1_H23, RelaisCodeX.X3_X2 ,false,false),    // Negativ -//-
                            new RelaisCombination(5 ,RelaisCodeH.H1_H23, RelaisCodeX.X3_X1 ,true ,false),    // P WR1=0.5/0
                            new RelaisCombination(7 ,RelaisCodeH.H1_H23, RelaisCodeX.X2_X1 ,true ,false),    // P WR1=0.5/0
                            new RelaisCombination(9 ,RelaisCodeH.H1_H23, RelaisCodeX.X2_X3 ,false,false),    // Negativ -//-
                            new RelaisCombination(11,RelaisCodeH.H1_H23, RelaisCodeX.X1_X3 ,true ,false) },  // Negativ -//-
                        eFlux._1P_0M5_0M5_, // Flux zwingen
                        Kennzahlsuche.KZS_Y__z_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandskombinationen
                            TablesWR.CombiWR_Y_z__PPxx,
                            TablesWR.CombiWR_Y_z__xxPP,
                            TablesWR.CombiWR_Y_z__PPPP });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Ynz_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Ynz_ = new TrafoCombinations(strWindingCombi.Combi_Ynz_,
                                                                                 measTR2TR._0_500,
                                                                                 eTR2VR._0_577,
                                                                                 GenMA_Combi_Y_z_.RelaisCombiTR,
                                                                                 eFlux._1P_0M5_0M5_,
                                                                                 Kennzahlsuche.KZS_Y__z_,
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Ynz__PNPP,
                            TablesWR.CombiWR_Ynz__PPPP });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Y_zn
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Y_zn = new TrafoCombinations(strWindingCombi.Combi_Y_zn,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._0_577,
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(1 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X0 ,true ,false),     // P R1=0.5 R3=0.25 0/0.25
                            new RelaisCombination(3 ,RelaisCodeH.H1_H3 , RelaisCodeX.X0_X2 ,false,false),     // N R2=0.75
                            new RelaisCombination(5 ,RelaisCodeH.H1_H2 , RelaisCodeX.X0_X1 ,true , false),    // P R1=0.5 R3=0.25 0/0.25 hard coded!!!
                            new RelaisCombination(7 ,RelaisCodeH.H1_H3 , RelaisCodeX.X0_X1 ,true ,false),     // P R1=0.5 R3=0.25 0/0.25
                            new RelaisCombination(9 ,RelaisCodeH.H1_H3 , RelaisCodeX.X2_X0 ,false,false),     // N R2=0,75
                            new RelaisCombination(11,RelaisCodeH.H1_H2 , RelaisCodeX.X1_X0 ,true ,false) },   // P R1=0.5 R3=0.25 0.25/0
                        eFlux._1P_0M5_0M5_,
                        Kennzahlsuche.KZS_Y__z_,
                        new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Y_zn_XXPN, // P WR3=0.25/0 Element 5 Negativ
                            TablesWR.CombiWR_Y_zn_XXPP, // P WR3=0.25/0 Element 5 Positiv
                            TablesWR.CombiWR_Y_zn_PPPP });
        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Ynzn
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Ynzn = new TrafoCombinations(strWindingCombi.Combi_Ynzn,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._0_577,
                                                                                 GenMA_Combi_Y_zn.RelaisCombiTR,
                                                                                 eFlux._1P_1M_0,
                                                                                 Kennzahlsuche.KZS_Y__z_,
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Ynzn_PNPN,
                            TablesWR.CombiWR_Ynzn_XXPP,
                            TablesWR.CombiWR_Ynzn_PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Z_y_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Z_y_ = new TrafoCombinations(strWindingCombi.Combi_Z_y_, // Combistring
                                                                                 measTR2TR._1_500, // Fine Adjust
                                                                                 eTR2VR._1_732, // VR 2 TR
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(1 ,RelaisCodeH.H1_H23, RelaisCodeX.X1_X2 ,true ,false),    // Positiv R=1/0
                            new RelaisCombination(3 ,RelaisCodeH.H1_H23, RelaisCodeX.X3_X2 ,false,false),    // Negativ R=1/0
                            new RelaisCombination(5 ,RelaisCodeH.H1_H23, RelaisCodeX.X3_X1 ,true ,false),    // Positiv R=0.5/0.25
                            new RelaisCombination(7 ,RelaisCodeH.H1_H23, RelaisCodeX.X2_X1 ,true ,false),    // Positiv R=0.5/0.25
                            new RelaisCombination(9 ,RelaisCodeH.H1_H23, RelaisCodeX.X2_X3 ,false,false),    // Positiv R=0.5/0.25
                            new RelaisCombination(11,RelaisCodeH.H1_H23, RelaisCodeX.X1_X3 ,true ,false) },  // Negativ R=0.5/0.25
                        eFlux._1P_1M_0, // Flux zwingen
                        Kennzahlsuche.KZS_Z__y_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandskombinationen
                            TablesWR.CombiWR_Z_y__PPxx,
                            TablesWR.CombiWR_Z_y__xxPP,
                            TablesWR.CombiWR_Z_y__PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Z_yn 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Z_yn = new TrafoCombinations(strWindingCombi.Combi_Z_yn,
                                                                                 measTR2TR._1_500,
                                                                                 eTR2VR._1_732,
                                                                                 GenMA_Combi_Z_y_.RelaisCombiTR,
                                                                                 eFlux._1P_1M_0,
                                                                                 Kennzahlsuche.KZS_Z__yn,
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Z_yn_PPPN,
                            TablesWR.CombiWR_Z_yn_xxPP,
                            TablesWR.CombiWR_Z_yn_PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Znyn
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Znyn = new TrafoCombinations(strWindingCombi.Combi_Znyn,
                                                                                 measTR2TR._1_500,
                                                                                 eTR2VR._1_732,
                                                                                 GenMA_Combi_Z_y_.RelaisCombiTR,
                                                                                 eFlux._1P_1M_0,
                                                                                 Kennzahlsuche.KZS_Z__yn,
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Znyn_PPPN,
                            TablesWR.CombiWR_Znyn_PNPP,
                            TablesWR.CombiWR_Znyn_PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Zny_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Zny_ = new TrafoCombinations(strWindingCombi.Combi_Zny_,
                                                                                 measTR2TR._1_500,
                                                                                 eTR2VR._1_732,
                                                                                 GenMA_Combi_Z_y_.RelaisCombiTR,
                                                                                 eFlux._1P_1M_0,
                                                                                 Kennzahlsuche.KZS_Z__y_,
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Zny__PNPP,
                            TablesWR.CombiWR_Zny__PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Z_*
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Z_d_ = new TrafoCombinations(strWindingCombi.Combi_Z_d_, // Combistring
                                                                                 measTR2TR._3_000, // Fine Adjust
                                                                                 eTR2VR._3_000, // VR 2 TR
                                                                                 new RelaisCombination[] {
                            new RelaisCombination(0 ,RelaisCodeH.H1_H2 , RelaisCodeX.X1_X2 ,true , false),     // P R1=1,0 R2/R3=0
                            new RelaisCombination(0 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X3 ,true , true),      // P R1=1,0 R2/R3=0
                            new RelaisCombination(2 ,RelaisCodeH.H1_H3 , RelaisCodeX.X1_X2 ,true , false),     // P R1=0,5 R2/R3=0,25 bzw. 29/0,24/0,25/0,25 // hw 30/0 da es korreliert
                            new RelaisCombination(4 ,RelaisCodeH.H1_H2 , RelaisCodeX.X3_X1 ,true , false),     // P R1=0,5 R2/R3=0,25 bzw. 29/0,24/0,25/0,25 // hw 30/0
                            new RelaisCombination(6 ,RelaisCodeH.H1_H2 , RelaisCodeX.X2_X1 ,true , false),     // P R1=0,5 R2/R3=0,25 bzw. 29/0,24/0,25/0,25 // hw 30/0
                            new RelaisCombination(6 ,RelaisCodeH.H1_H3 , RelaisCodeX.X3_X1 ,true , true),      // P R1=0,5 R2/R3=0,25 bzw. 29/0,24/0,25/0,25 // hw 30/0
                            new RelaisCombination(8 ,RelaisCodeH.H1_H3 , RelaisCodeX.X2_X1 ,true , false),     // P R1=0,5 R2/R3=0,25 bzw. 29/0,24/0,25/0,25 // hw 30/0
                            new RelaisCombination(10,RelaisCodeH.H1_H2 , RelaisCodeX.X1_X3 ,true , false) },   // P R1=0 R2/R3=0,75 bzw. 29/0,24/0,25/0,25 // hw 30/0
                        eFlux.unkn, // Flux zwingen
                        Kennzahlsuche.KZS_Z__d_, // Kennzahlsuche immer mit PN
                        new TrafoCombinationsWR[] { // Widerstandskombinationen
                            TablesWR.CombiWR_Z_d__PPPP }); // alles Positiv

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Znd working
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Znd_ = new TrafoCombinations(strWindingCombi.Combi_Znd_,
                                                                                 measTR2TR._3_000, 
                                                                                 eTR2VR._3_000,
                                                                                 GenMA_Combi_Z_d_.RelaisCombiTR,
                                                                                 eFlux.unkn,                       // Code 42
                                                                                 Kennzahlsuche.KZS_Z__d_,             // Code 43
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Znd__PPPP,
                            TablesWR.CombiWR_Znd__PNxx }); // R1=0,5/R2=0,25 | R1_1=0,25/R1_2=0,25/R2_1=0,22/R2_2=0,25

        /* ************************************************************************************************************************
         * RelaisCombinations Gen_Combi_3P3p
         * ************************************************************************************************************************/
        public static TrafoCombinations Gen_Combi_3P3p = new TrafoCombinations(strWindingCombi.Combi_3P3p,
                                                                               measTR2TR._0_577,
                                                                               eTR2VR._1_000,
                                                                               new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2, false, false) },
                                                                               eFlux._1P_1P_1P,
                                                                               Kennzahlsuche.KZS_3P_3p,
                                                                               new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_3P3P__RH_PP,
                            TablesWR.CombiWR_3P3P__RH_PN,
                            TablesWR.CombiWR_3P3P__RX_PP,
                            TablesWR.CombiWR_3P3P__RX_PN,
                            TablesWR.CombiWR_3P3P__RHX
                        });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_S_s_ 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_S_s_ = new TrafoCombinations(strWindingCombi.Combi_S_s_,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] { 
                                                                                    new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2, true, false), 
                                                                                    new RelaisCombination(6, RelaisCodeH.H1_H2, RelaisCodeX.X2_X1, true, false) },
                                                                                    eFlux._1P_1M,
                                                                                        Kennzahlsuche.KZS_S__s_,
                                                                                        new TrafoCombinationsWR[] { TablesWR.CombiWR_S_s__PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Y_ya 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Y_ya = new TrafoCombinations(strWindingCombi.Combi_Y_Ya,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2Op, true, false) },
                                                                                 eFlux._1P_1M,
                                                                                 null,
                                                                                 new TrafoCombinationsWR[] {
                           TablesWR.CombiWR_Y_ya_AH1H0_Rs_Rc,
                           TablesWR.CombiWR_Y_ya_AH1H0_Rsc,
                           TablesWR.CombiWR_Y_ya_AX1X0_Rc_Ri,
                           TablesWR.CombiWR_Y_ya_AX1X0_Rci,
                           TablesWR.CombiWR_Y_ya_AH1X1_Rsi,
                       TablesWR.CombiWR_Y_y__PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_Ynya 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_Ynya = new TrafoCombinations(strWindingCombi.Combi_Ynya,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H0, RelaisCodeX.X1_X0, true, false) },
                                                                                 eFlux._1P_1M,
                                                                                 null,
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_Ynya_AH1H0_Rs_Rc,
                            TablesWR.CombiWR_Ynya_AH1H0_Rsc,
                            TablesWR.CombiWR_Ynya_AX1X0_Rc_Ri,
                            TablesWR.CombiWR_Ynya_AX1X0_Rci,
                            TablesWR.CombiWR_Ynya_AH1X1_Rsi,
                        TablesWR.CombiWR_Y_y__PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_S_sa 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_S_sa = new TrafoCombinations(strWindingCombi.Combi_S_sa,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2, true, false) },
                                                                                 eFlux._1P_1M,
                                                                                 Kennzahlsuche.KZS_S__s_,
                                                                                 new TrafoCombinationsWR[] {
                            TablesWR.CombiWR_S_sa_AH1H0_Rs_Rc,
                            TablesWR.CombiWR_S_sa_AH1H2_Rsc,
                            TablesWR.CombiWR_S_sa_AX1X0_Rc_Ri,
                            TablesWR.CombiWR_S_sa_AX1X0_Rci,
                            TablesWR.CombiWR_S_sa_AH1X1_Rsi,
                        TablesWR.CombiWR_S_s__PPPP });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_S_Sd 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_S_Sd = new TrafoCombinations(strWindingCombi.Combi_S_sd,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] { 
                                                                                    new RelaisCombination(0, RelaisCodeH.H1_H2fix , RelaisCodeX.X1_X2_sm, false, false),
                                                                                    new RelaisCombination(6, RelaisCodeH.H1_H2fix , RelaisCodeX.X2_X1_sm, false, false) },
                                                                                 eFlux._1P_1M,
                                                                                 Kennzahlsuche.KZS_S__s_,
                                                                                 new TrafoCombinationsWR[] { TablesWR.CombiWR_S_sd })
        {
            // This object-initializer assignment runs after the TrafoCombinations constructor
            // returns, so it replaces whatever value that constructor left in Korr_NominalRatio.
            // GenMA_Combi_S_Sd is the only entry in this class that sets this member, so every
            // other entry keeps the constructor's value. This entry is also unusual in other ways:
            // its two relay items use H1_H2fix on the H side and the _sm X codes, and both flags
            // are false in each.
            Korr_NominalRatio = TrafoCombinations._Korr_NominalRatio_SSd // KorrFunct
        };

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_C_c_ 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_C_c_ = new TrafoCombinations(strWindingCombi.Combi_C_c_,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2, false, false) },
                                                                                 eFlux._1P_1M,
                                                                                 Kennzahlsuche.KZS_S__s_,
                                                                                 new TrafoCombinationsWR[] { TablesWR.CombiWR_C_c_ });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_C_cm 
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_C_cm = new TrafoCombinations(strWindingCombi.Combi_C_cm,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] { new RelaisCombination(0, RelaisCodeH.H1_H2, RelaisCodeX.X1_X2fix, false, false) },
                                                                                 eFlux._1P_1M,
                                                                                 Kennzahlsuche.KZS_S__s_,
                                                                                 new TrafoCombinationsWR[] { TablesWR.CombiWR_C_cm });

        /* ************************************************************************************************************************
         * RelaisCombinations GenMA_Combi_T_t_
         * ************************************************************************************************************************/
        public static TrafoCombinations GenMA_Combi_T_t_ = new TrafoCombinations(strWindingCombi.Combi_T_t_,
                                                                                 measTR2TR._1_000,
                                                                                 eTR2VR._1_000,
                                                                                 new RelaisCombination[] {
                            new RelaisCombination( 0, RelaisCodeH.TT0_H1_H2  , RelaisCodeX.TT0_X1_X20,  false, false),
                            new RelaisCombination( 1, RelaisCodeH.TT1_H1_H23 , RelaisCodeX.TT1_X1_X20,  false, false),
                            new RelaisCombination(11, RelaisCodeH.TT11_H1_H23, RelaisCodeX.TT11_X1_X30, false, false)},
                                                                                 eFlux._1P_1M,
                                                                                 Kennzahlsuche.KZS_S__s_,
                                                                                 new TrafoCombinationsWR[] { TablesWR.CombiWR_T_t_ })
        {
            // As with GenMA_Combi_S_Sd, the object initializer runs after construction, so this
            // value overrides the Korr_TR_2_VR that the constructor set. GenMA_Combi_T_t_ is the
            // only entry here that assigns this member, and it is also the last element of
            // TrafoConstIEC. Its three relay items use the numbers 0, 1 and 11 with TT-prefixed
            // codes on both sides, and both flags are false in all three.
            Korr_TR_2_VR = TrafoCombinations._Korr_VR_2_TR_TT
        };
        #endregion

        /* *************************************
        * Trafo-Combinationsarray               *
        * *************************************/
        public static TrafoCombinations[] TrafoConstIEC = new TrafoCombinations[] {
                                                                                    GenMA_Combi_D_d_,   // Standarttrafos
                                                                                    GenMA_Combi_D_yn,
                                                                                    GenMA_Combi_D_y_,
                                                                                    GenMA_Combi_D_zn,
                                                                                    GenMA_Combi_D_z_,
                                                                                    GenMA_Combi_Ynd_,
                                                                                    GenMA_Combi_Ynyn,
                                                                                    GenMA_Combi_Yny_,
                                                                                    GenMA_Combi_Ynzn,
                                                                                    GenMA_Combi_Ynz_,
                                                                                    GenMA_Combi_Y_d_,
                                                                                    GenMA_Combi_Y_yn,
                                                                                    GenMA_Combi_Y_y_,
                                                                                    GenMA_Combi_Y_zn,
                                                                                    GenMA_Combi_Y_z_,
                                                                                    GenMA_Combi_Z_d_, // In Testphase
                                                                                    GenMA_Combi_Z_yn,
                                                                                    GenMA_Combi_Z_y_,   // In Testphase
                                                                                    GenMA_Combi_Znd_,
                                                                                    GenMA_Combi_Znyn,
                                                                                    GenMA_Combi_Zny_,
                                                                                    GenMA_Combi_S_s_,   //1P1P Messung
                                                                                    GenMA_Combi_S_Sd,
                                                                                    GenMA_Combi_C_c_,
                                                                                    GenMA_Combi_C_cm,
                                                                                    GenMA_Combi_Ynya,
                                                                                    GenMA_Combi_Y_ya,
                                                                                    GenMA_Combi_S_sa,
                                                                                    Gen_Combi_3P3p,
                                                                                    GenMA_Combi_T_t_}; // Tap-Changer
    }
}
