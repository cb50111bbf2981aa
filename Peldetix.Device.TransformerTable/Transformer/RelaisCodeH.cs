/*
 * Holds a fixed catalogue of shared RelaisCodeH instances, each built from a setting string and a
 * label and optionally linked to one or two further codes. Within a group, the last code receives
 * the earlier ones as its links, while a few codes link to themselves instead. The fields are
 * static initializers, so they are created top to bottom when the class is first used, and a
 * linked code must be declared above the code that references it. The typed Next and Phase members
 * return the base class results cast to RelaisCodeH.
 */
namespace Peldetix.Device.TransformerTable.Transformer
{
  public class RelaisCodeH : RelaisCodeBase
  {
    //-------------- allgemeine Relaiscodes----------
    public static RelaisCodeH HNull = new RelaisCodeH("", "null");
    /// <summary>
    /// Passing true makes this code its own follow-up, whereas HNull is built through the
    /// two-argument constructor with no link.
    /// </summary>
    public static RelaisCodeH HNullc = new RelaisCodeH("", "null", true);
    // ----------zyklisch rotierende Relais
    public static RelaisCodeH H1_H0 = new RelaisCodeH("1-0", "H1-H0");
    public static RelaisCodeH H2_H0 = new RelaisCodeH("2-0", "H2-H0");
    /// <summary>
    /// The third code of each cyclic group takes the two codes just above it as Next and NextNext,
    /// so H3_H0 is linked to H1_H0 and H2_H0. If either were declared below, its field would still
    /// be null at this point and null would be passed on.
    /// </summary>
    public static RelaisCodeH H3_H0 = new RelaisCodeH("3-0", "H3-H0", RelaisCodeH.H1_H0, RelaisCodeH.H2_H0);
    public static RelaisCodeH H0_H1 = new RelaisCodeH("0-1", "H0-H1");
    public static RelaisCodeH H0_H2 = new RelaisCodeH("0-2", "H0-H2");
    public static RelaisCodeH H0_H3 = new RelaisCodeH("0-3", "H0-H3", RelaisCodeH.H0_H1, RelaisCodeH.H0_H2);
    public static RelaisCodeH H1_H2 = new RelaisCodeH("1-2", "H1-H2");
    public static RelaisCodeH H2_H3 = new RelaisCodeH("2-3", "H2-H3");
    public static RelaisCodeH H3_H1 = new RelaisCodeH("3-1", "H3-H1", RelaisCodeH.H1_H2, RelaisCodeH.H2_H3);
    public static RelaisCodeH H1_H3 = new RelaisCodeH("1-3", "H1-H3");
    public static RelaisCodeH H2_H1 = new RelaisCodeH("2-1", "H2-H1");
    public static RelaisCodeH H3_H2 = new RelaisCodeH("3-2", "H3-H2", RelaisCodeH.H1_H3, RelaisCodeH.H2_H1);
    public static RelaisCodeH H1_H20 = new RelaisCodeH("1-20", "H1-H20");
    public static RelaisCodeH H2_H30 = new RelaisCodeH("2-30", "H2-H30");
    public static RelaisCodeH H3_H10 = new RelaisCodeH("3-10", "H3-H10", RelaisCodeH.H1_H20, RelaisCodeH.H2_H30);
    public static RelaisCodeH H1_H30 = new RelaisCodeH("1-30", "H1-H30");
    public static RelaisCodeH H2_H10 = new RelaisCodeH("2-10", "H2-H10");
    public static RelaisCodeH H3_H20 = new RelaisCodeH("3-20", "H3-H20", RelaisCodeH.H1_H30, RelaisCodeH.H2_H10);
    public static RelaisCodeH H1_H23 = new RelaisCodeH("1-23", "H1-H23");
    public static RelaisCodeH H2_H31 = new RelaisCodeH("2-31", "H2-H31");
    public static RelaisCodeH H3_H12 = new RelaisCodeH("3-12", "H3-H12", RelaisCodeH.H1_H23, RelaisCodeH.H2_H31);
    public static RelaisCodeH H12_H3 = new RelaisCodeH("12-3", "H12-H3");
    public static RelaisCodeH H23_H1 = new RelaisCodeH("23-1", "H23-H1");
    public static RelaisCodeH H31_H2 = new RelaisCodeH("31-2", "H31-H2", RelaisCodeH.H12_H3, RelaisCodeH.H23_H1);
    // -------- nun die Transittabellen----------
    public static RelaisCodeH TT0_H1_H2 = new RelaisCodeH("1-2 ", "H1-H2");
    /// <summary>
    /// Transit pairs use a single link: the second code of each pair receives the first as Next, so
    /// TT0_H3_H12 points to TT0_H1_H2.
    /// </summary>
    public static RelaisCodeH TT0_H3_H12 = new RelaisCodeH("3-12", "H3-H12", TT0_H1_H2);
    public static RelaisCodeH TT1_H1_H23 = new RelaisCodeH("1-23", "H1-H23");
    public static RelaisCodeH TT1_H3_H2 = new RelaisCodeH("3-2 ", "H3-H2", TT1_H1_H23);
    public static RelaisCodeH TT11_H1_H23 = new RelaisCodeH("1-23", "H1-H23");
    public static RelaisCodeH TT11_H2_H3 = new RelaisCodeH("2-3 ", "H2-H3", TT11_H1_H23);
    // ---------- nun wiederum die Wiederholrelais
    public static RelaisCodeH WR_TT0_H1_H2 = new RelaisCodeH("1-2", "H1-H2");
    public static RelaisCodeH WR_TT0_H2_H3S1 = new RelaisCodeH("2-3/S1-3", "H2-H3/S1-3", WR_TT0_H1_H2);
    public static RelaisCodeH WR_TT1_H1_H2 = new RelaisCodeH("1-2", "H1-H2");
    public static RelaisCodeH WR_TT1_H2_H3S1 = new RelaisCodeH("2-3/S2-1", "H2-H3/S1", WR_TT1_H1_H2);
    public static RelaisCodeH WR_TT11_H1_H23 = new RelaisCodeH("1-23", "H1-H23");
    public static RelaisCodeH WR_TT11_H2_H3 = new RelaisCodeH("2-3", "H2-H3", WR_TT11_H1_H23);
    // *************** nun die feste RelaisCodes
    public static RelaisCodeH H1_H2fix = new RelaisCodeH("1-2", "H1-H2", true);
    // -------------Toranschluß Nullung
    public static RelaisCodeH H1_H23_S1_0 = new RelaisCodeH("H1-23/S1-0", "H1-S");
    public static RelaisCodeH H2_H31_S2_0 = new RelaisCodeH("H2-31/S2-0", "H2-S");
    /// <summary>
    /// Grouped like the cyclic codes: H3_H12_S3_0 links to H1_H23_S1_0 and H2_H31_S2_0.
    /// </summary>
    public static RelaisCodeH H3_H12_S3_0 = new RelaisCodeH("H3-12/S3-0", "H3-S", RelaisCodeH.H1_H23_S1_0, RelaisCodeH.H2_H31_S2_0);
    // ---- Hsh
    public static RelaisCodeH H_short3 = new RelaisCodeH("P-123", "Hshort", true);
    /// <summary>
    /// Both short-circuit codes share the label Hshort and are self-linked, so they differ only in
    /// their setting strings.
    /// </summary>
    public static RelaisCodeH H_short2 = new RelaisCodeH("P-12", "Hshort", true);
    public RelaisCodeH(string Value, string Bez = null)
        : base(Value, Bez)
    {
    }

    public RelaisCodeH(string Value, string Bez, RelaisCodeH Next)
        : base(Value, Bez, Next)
    {
    }

    /// <summary>
    /// Builds the code through the base first, then sets _Next to this instance when self is true;
    /// with false it behaves exactly like the two-argument constructor.
    /// </summary>
    public RelaisCodeH(string Value, string Bez, bool self)
        : base(Value, Bez)
    {
      if (self)
        _Next = this;
    }

    /// <summary>
    /// Passes the letter 'H' and a null label to the base together with CRot.
    /// </summary>
    public RelaisCodeH(string Value, RelaisCodeBase.Cyc CRot)
        : base('H', Value, null, CRot)
    {
    }

    public RelaisCodeH(string Value, string Bez, RelaisCodeH Next, RelaisCodeH NextNext)
        : base(Value, Bez, Next, NextNext)
    {
    }

    /// <summary>
    /// Hides the base Next with a typed view; a null link stays null, but a link holding a code of
    /// another subclass would make the explicit cast throw InvalidCastException.
    /// </summary>
    public new RelaisCodeH Next
    {
      get
      {
        return (RelaisCodeH)base.Next;
      }
    }

    /// <summary>
    /// Forwards ph unchanged to the base Phase and casts the result the same way as Next.
    /// </summary>
    public new RelaisCodeH Phase(char ph)
    {
      return (RelaisCodeH)base.Phase(ph);
    }
  }
}
