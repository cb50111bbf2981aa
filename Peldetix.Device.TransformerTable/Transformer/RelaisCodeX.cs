/*
 * Provides the typed constructors and the shared catalogue of RelaisCodeX codes, using the same
 * linking scheme: a code is built from a setting string and a label and may point to one or two
 * further codes or to itself. The constructors and the typed Next and Phase members come first,
 * but the static fields are still initialized top to bottom. Each group therefore lists its linked
 * codes before the code that takes them. Besides the groups shared with the H codes, the catalogue
 * adds Op codes, configuration codes and a grounding group with the ends reversed.
 */
namespace Peldetix.Device.TransformerTable.Transformer
{
  public class RelaisCodeX : RelaisCodeBase
  {
    public RelaisCodeX(string Value, string Bez = null)
        : base(Value, Bez)
    {
    }

    public RelaisCodeX(string Value, string Bez, RelaisCodeX Next)
        : base(Value, Bez, Next)
    {
    }

    /// <summary>
    /// Supplies the letter 'X' and a null label to the base along with CRot.
    /// </summary>
    public RelaisCodeX(string Value, RelaisCodeBase.Cyc CRot)
        : base('X', Value, null, CRot)
    {
    }

    /// <summary>
    /// When self is true, _Next is set to the new instance after the base constructor has run, so
    /// the code follows itself; otherwise nothing is linked here.
    /// </summary>
    public RelaisCodeX(string Value, string Bez, bool self)
        : base(Value, Bez)
    {
      if (self)
        _Next = this;
    }

    public RelaisCodeX(string Value, string Bez, RelaisCodeX Next, RelaisCodeX NextNext)
        : base(Value, Bez, Next, NextNext)
    {
    }

    /// <summary>
    /// Typed view over base.Next; a null link stays null, while a link to a code of another
    /// subclass would make the cast throw InvalidCastException.
    /// </summary>
    public new RelaisCodeX Next
    {
      get
      {
        return (RelaisCodeX)base.Next;
      }
    }

    /// <summary>
    /// Passes ph to the base Phase and casts the returned code to RelaisCodeX.
    /// </summary>
    public new RelaisCodeX Phase(char ph)
    {
      return (RelaisCodeX)base.Phase(ph);
    }

    //-------------- allgemeine Relaiscodes----------
    public static RelaisCodeX XProt = new RelaisCodeX("", "Prot");
    public static RelaisCodeX XNull = new RelaisCodeX("", "null");
    public static RelaisCodeX XNullc1 = new RelaisCodeX("", "null");
    /// <summary>
    /// Unlike HNullc, which links to itself, XNullc links to the separate XNullc1, so its Next is a
    /// different instance with the same empty setting and label.
    /// </summary>
    public static RelaisCodeX XNullc = new RelaisCodeX("", "null", XNullc1);
    // ----------zyklisch rotierende Relais
    public static RelaisCodeX X1_X0 = new RelaisCodeX("1-0", "X1-X0");
    public static RelaisCodeX X2_X0 = new RelaisCodeX("2-0", "X2-X0");
    /// <summary>
    /// Each cyclic triple hands its first two codes to the third as Next and NextNext, so X3_X0
    /// gets X1_X0 and X2_X0.
    /// </summary>
    public static RelaisCodeX X3_X0 = new RelaisCodeX("3-0", "X3-X0", RelaisCodeX.X1_X0, RelaisCodeX.X2_X0);
    public static RelaisCodeX X0_X1 = new RelaisCodeX("0-1", "X0-X1");
    public static RelaisCodeX X0_X2 = new RelaisCodeX("0-2", "X0-X2");
    public static RelaisCodeX X0_X3 = new RelaisCodeX("0-3", "X0-X3", RelaisCodeX.X0_X1, RelaisCodeX.X0_X2);
    public static RelaisCodeX X1_X20 = new RelaisCodeX("1-20", "X1-X20");
    public static RelaisCodeX X2_X30 = new RelaisCodeX("2-30", "X2-X30");
    public static RelaisCodeX X3_X10 = new RelaisCodeX("3-10", "X3-X10", RelaisCodeX.X1_X20, RelaisCodeX.X2_X30);
    public static RelaisCodeX X2_X10 = new RelaisCodeX("2-10", "X2-X10");
    public static RelaisCodeX X3_X20 = new RelaisCodeX("3-20", "X3-X20");
    /// <summary>
    /// A triple's head need not be its phase-3 code: here X1_X30 heads the group and links to
    /// X2_X10 and X3_X20, so the linked order starts at phase 2.
    /// </summary>
    public static RelaisCodeX X1_X30 = new RelaisCodeX("1-30", "X1-X30", RelaisCodeX.X2_X10, RelaisCodeX.X3_X20);
    public static RelaisCodeX X2_X1 = new RelaisCodeX("2-1", "X2-X1");
    public static RelaisCodeX X3_X2 = new RelaisCodeX("3-2", "X3-X2");
    public static RelaisCodeX X1_X3 = new RelaisCodeX("1-3", "X1-X3", RelaisCodeX.X2_X1, RelaisCodeX.X3_X2);
    public static RelaisCodeX X1_X2 = new RelaisCodeX("1-2", "X1-X2");
    public static RelaisCodeX X2_X3 = new RelaisCodeX("2-3", "X2-X3");
    public static RelaisCodeX X3_X1 = new RelaisCodeX("3-1", "X3-X1", RelaisCodeX.X1_X2, RelaisCodeX.X2_X3);
    public static RelaisCodeX X1_X23 = new RelaisCodeX("1-23", "X1-X23");
    public static RelaisCodeX X2_X31 = new RelaisCodeX("2-31", "X2-X31");
    public static RelaisCodeX X3_X12 = new RelaisCodeX("3-12", "X3-X12", RelaisCodeX.X1_X23, RelaisCodeX.X2_X31);
    public static RelaisCodeX X23_X1 = new RelaisCodeX("23-1", "X23-X1");
    public static RelaisCodeX X31_X2 = new RelaisCodeX("31-2", "X31-X2");
    public static RelaisCodeX X12_X3 = new RelaisCodeX("12-3", "X12-X3", RelaisCodeX.X23_X1, RelaisCodeX.X31_X2);
    public static RelaisCodeX X1_X3Op = new RelaisCodeX("/S1-3", "X1-X3_");
    public static RelaisCodeX X2_X1Op = new RelaisCodeX("/S2-1", "X2-X1_");
    /// <summary>
    /// The Op setting strings start with a slash and hold only the S pair; X3_X2Op links to X1_X3Op
    /// and X2_X1Op.
    /// </summary>
    public static RelaisCodeX X3_X2Op = new RelaisCodeX("/S3-2", "X3-X2_", RelaisCodeX.X1_X3Op, RelaisCodeX.X2_X1Op);
    public static RelaisCodeX X3_X1Op = new RelaisCodeX("/S3-1", "X3-X1_");
    public static RelaisCodeX X1_X2Op = new RelaisCodeX("/S1-2", "X1-X2_");
    public static RelaisCodeX X2_X3Op = new RelaisCodeX("/S2-3", "X2-X3_", RelaisCodeX.X3_X1Op, RelaisCodeX.X1_X2Op);
    // -------- nun die Transittabellen----------
    public static RelaisCodeX TT0_X1_X20 = new RelaisCodeX("1-2", "X1-X20");
    /// <summary>
    /// Transit pairs link only once: TT0_X3_X10 takes TT0_X1_X20 as its single Next.
    /// </summary>
    public static RelaisCodeX TT0_X3_X10 = new RelaisCodeX("3-1", "X3-X10", TT0_X1_X20);
    public static RelaisCodeX TT1_X1_X20 = new RelaisCodeX("1-2", "X1-X20");
    public static RelaisCodeX TT1_X3_X120 = new RelaisCodeX("3-12", "X3-X120", TT1_X1_X20);
    public static RelaisCodeX TT11_X1_X30 = new RelaisCodeX("1-3", "X1-X30");
    public static RelaisCodeX TT11_X2_X310 = new RelaisCodeX("2-31", "X2-X310", TT11_X1_X30);
    // ** Wiederholrelais
    public static RelaisCodeX WR_TT0_X1_X2 = new RelaisCodeX("1-2", "X1-X2");
    public static RelaisCodeX WR_TT0_X2_X3S1_3 = new RelaisCodeX("2-3/S1-3", "X2-X3/S1-3", WR_TT0_X1_X2);
    public static RelaisCodeX WR_TT1_X1_X2 = new RelaisCodeX("1-2/S3-2", "X1-X2/S3-2");
    public static RelaisCodeX WR_TT1_X3_X1S1_2 = new RelaisCodeX("1-3/S1-2", "X1-X3/S1-2", WR_TT1_X1_X2);
    public static RelaisCodeX WR_TT11_X1_X2S3 = new RelaisCodeX("1-2/S3-2", "X1-X2/S3");
    public static RelaisCodeX WR_TT11_X2_X3 = new RelaisCodeX("2-3", "X2-X3", WR_TT11_X1_X2S3);
    // *************** nun die feste RelaisCodes
    public static RelaisCodeX X1_X2fix = new RelaisCodeX("1-2", "X1-X2", true);
    /// <summary>
    /// Both fixed codes have _Next set to themselves instead of to another phase code.
    /// </summary>
    public static RelaisCodeX X2_X1fix = new RelaisCodeX("2-1", "X2-X1", true);
    // ---- diese f?r die Konfiguration ------
    public static RelaisCodeX X1_X2_sm = new RelaisCodeX("1-2", "X1-X2");
    public static RelaisCodeX X2_X3_sm = new RelaisCodeX("2-3", "X2-X3");
    /// <summary>
    /// These configuration codes reuse setting strings of the cyclic codes, but they are separate
    /// instances with their own links: X1_X3_sm points to X1_X2_sm and X2_X3_sm, not to any cyclic
    /// code.
    /// </summary>
    public static RelaisCodeX X1_X3_sm = new RelaisCodeX("1-3", "X1-X3", RelaisCodeX.X1_X2_sm, RelaisCodeX.X2_X3_sm);
    public static RelaisCodeX X2_X1_sm = new RelaisCodeX("2-1", "X2-X1");
    public static RelaisCodeX X3_X2_sm = new RelaisCodeX("3-2", "X3-X2");
    public static RelaisCodeX X3_X1_sm = new RelaisCodeX("3-1", "X3-X1", RelaisCodeX.X2_X1_sm, RelaisCodeX.X3_X2_sm);
    // ---------Toranschluß Nullung
    public static RelaisCodeX X1_X23_S1_0 = new RelaisCodeX("X1-23/S1-0", "X1-S");
    public static RelaisCodeX X2_X31_S2_0 = new RelaisCodeX("X2-31/S2-0", "X2-S");
    public static RelaisCodeX X3_X12_S3_0 = new RelaisCodeX("X3-12/S3-0", "X3-S", RelaisCodeX.X1_X23_S1_0, RelaisCodeX.X2_X31_S2_0);
    // nun nullen Anschluss
    public static RelaisCodeX X23_X1_S0_1 = new RelaisCodeX("X23-1/S0-1", "S-X1");
    public static RelaisCodeX X31_X2_S0_2 = new RelaisCodeX("X31-2/S0-2", "S-X2");
    /// <summary>
    /// Mirrors the grounding group above with the ends swapped in setting and label; X12_X3_S0_3
    /// links to X23_X1_S0_1 and X31_X2_S0_2.
    /// </summary>
    public static RelaisCodeX X12_X3_S0_3 = new RelaisCodeX("X12-3/S0-3", "S-X3", RelaisCodeX.X23_X1_S0_1, RelaisCodeX.X31_X2_S0_2);
    // --- Xsh
    public static RelaisCodeX X_short3 = new RelaisCodeX("P-123", "Xshort", true);
    /// <summary>
    /// Like the H short-circuit codes, both share one label and link to themselves.
    /// </summary>
    public static RelaisCodeX X_short2 = new RelaisCodeX("P-12", "Xshort", true);
  }
}
