/*
 * Holds a fixed set of relay codes as public static fields, each built once from a pattern string
 * when the class is first used. Most come in pairs, a RelaisCodeH followed by the RelaisCodeX
 * sharing its name prefix. The first group uses the one-argument constructors, and every later
 * code also passes RelaisCodeBase.Cyc.C3.
 */
namespace Peldetix.Device.TransformerTable.Transformer
{
    public class RelaisCodeHX : RelaisCodeBase
    {
        public RelaisCodeHX()
        {
        }
        // Phase Combinations
        public static RelaisCodeH ASa_H1H2_h1x2b = new RelaisCodeH("1-2/S1-");
        public static RelaisCodeX ASa_H1H2_x1x2_ = new RelaisCodeX("/S2-1");
        public static RelaisCodeH ASaH1X1_h1x1b = new RelaisCodeH("1-/S1-");
        public static RelaisCodeX ASaH1X1___x1_ = new RelaisCodeX("1-/S-1");
        public static RelaisCodeH ASaX1X2_h2h1_ = new RelaisCodeH("/S2-1");
        public static RelaisCodeX ASaX1X2_x1h1b = new RelaisCodeX("1-2/S1-");

        /// <summary>
        /// From here down every code is built with Cyc.C3, unlike the group above.
        /// </summary>
        public static RelaisCodeH AYnaH1H0_h1x1b = new RelaisCodeH("1-0/S1-", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeX AYnaH1H0_x0x1_ = new RelaisCodeX("/S0-1", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYnaH1X1_h1x1b = new RelaisCodeH("1-/S1-", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeX AYnaH1X1___x1_ = new RelaisCodeX("1-/S-1", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYnaX1X0_h0h1_ = new RelaisCodeH("/S0-1", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeX AYnaX1X0_x1h1b = new RelaisCodeX("1-0/S1-", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYaH1H2_h1x1b = new RelaisCodeH("1-2/S1-", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeX AYaH1H2_x3x1_ = new RelaisCodeX("/S3-1", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYaH1X1_h1x1b = new RelaisCodeH("1-/S1-", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeX AYaH1X1___x1_ = new RelaisCodeX("1-/S-1", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYaX1X2_h3h1_ = new RelaisCodeH("/S3-1", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeX AYaX1X2_x1h1b = new RelaisCodeX("1-2/S1-", RelaisCodeBase.Cyc.C3);

        /// <summary>
        /// These four stand outside the paired layout. Several reuse a pattern string already used
        /// above, but each field is its own instance, so a reference comparison between them is
        /// false.
        /// </summary>
        public static RelaisCodeX AYaX1X2_x1x3_ = new RelaisCodeX("1-2/S1-3", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYaH1H2_h1h3_ = new RelaisCodeH("1-2/S1-3", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYnaH1H0_h1h0_ = new RelaisCodeH("1-0", RelaisCodeBase.Cyc.C3);
        public static RelaisCodeH AYaH1H0_h1h0_ = new RelaisCodeH("1-0", RelaisCodeBase.Cyc.C3);
    }
}
