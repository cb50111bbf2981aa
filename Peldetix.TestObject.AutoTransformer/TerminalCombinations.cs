/*
 * Defines one row of a wiring table and the named terminal pairs used in those rows. Each pair has
 * a code value and a label. The entry for the third terminal links to the first and second entries
 * through the base constructor, and Phase(char) picks the entry for one phase from such a linked
 * group.
 */
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.TestObject.AutoTransformer;

/// <summary>
/// An immutable table row with one connection kind, the energized pair and the pair read on each of
/// two channels. The constructor stores its arguments without checks.
/// </summary>
public class TerminalCombination
{
    public TerminalCombination(ePPPN connection, TerminalConnection energizedTerminals, TerminalConnection channel1MeasuredTerminals, TerminalConnection channel2MeasuredTerminals)
    {
        Connection = connection;
        EnergizedTerminals = energizedTerminals;
        Channel1MeasuredTerminals = channel1MeasuredTerminals;
        Channel2MeasuredTerminals = channel2MeasuredTerminals;
    }

    public ePPPN Connection { get; }

    public TerminalConnection EnergizedTerminals { get; }

    public TerminalConnection Channel1MeasuredTerminals { get; }

    public TerminalConnection Channel2MeasuredTerminals { get; }
}

public class TerminalConnection : RelaisCodeBase
{
    public TerminalConnection(string Value, string Bez) 
        : base(Value, Bez)
    {
    }
    
    public TerminalConnection(string Value, string Bez, TerminalConnection Next) 
        : base(Value, Bez, Next)
    {
    }
    
    /// <summary>
    /// With self set, the base _Next field refers to this same instance.
    /// </summary>
    public TerminalConnection(string Value, string Bez, bool self) 
        : base(Value, Bez)
    {
        if (self)
        {
            _Next = this;
        }
    }

    public TerminalConnection(string Value, string Bez, TerminalConnection Next, TerminalConnection NextNext) 
        : base(Value, Bez, Next, NextNext)
    {
    }

    /// <summary>
    /// The new keyword hides the base members, and the cast assumes every linked entry is a
    /// TerminalConnection, which holds for the entries declared below.
    /// </summary>
    public new TerminalConnection Next => (TerminalConnection)base.Next;
        
    /// <summary>
    /// Same cast as Next; GetConnectionCombination rows call this with the phase's first character.
    /// </summary>
    public new TerminalConnection Phase(char ph) => (TerminalConnection)base.Phase(ph);

    /// <summary>
    /// Static fields initialize in text order, so the first two entries of each group must stay
    /// above the third, which links them; otherwise it would receive nulls.
    /// </summary>
    public static TerminalConnection H1_H0 = new TerminalConnection("1-0", "H1-H0");
    public static TerminalConnection H2_H0 = new TerminalConnection("2-0", "H2-H0");
    public static TerminalConnection H3_H0 = new TerminalConnection("3-0", "H3-H0", H1_H0, H2_H0);
    public static TerminalConnection X1_X0 = new TerminalConnection("a-n", "X1-X0");
    public static TerminalConnection X2_X0 = new TerminalConnection("b-n", "X2-X0");
    public static TerminalConnection X3_X0 = new TerminalConnection("c-n", "X3-X0", X1_X0, X2_X0);

    /// <summary>
    /// Each group below follows the same pattern: two plain entries, then a third that links back
    /// to them.
    /// </summary>
    public static TerminalConnection H1_H2 = new TerminalConnection("1-2", "H1-H2");
    public static TerminalConnection H2_H3 = new TerminalConnection("2-3", "H2-H3");
    public static TerminalConnection H3_H1 = new TerminalConnection("3-1", "H3-H1", H1_H2, H2_H3);
    public static TerminalConnection X1_X2 = new TerminalConnection("a-b", "X1-X2");
    public static TerminalConnection X2_X3 = new TerminalConnection("b-c", "X2-X3");
    public static TerminalConnection X3_X1 = new TerminalConnection("c-a", "X3-X1", X1_X2, X2_X3);

    public static TerminalConnection H1_X1 = new TerminalConnection("1-a", "H1-X1");
    public static TerminalConnection H2_X2 = new TerminalConnection("2-b", "H2-X2");
    public static TerminalConnection H3_X3 = new TerminalConnection("3-c", "H3-X3", H1_X1, H2_X2);
    public static TerminalConnection X1_H1 = new TerminalConnection("a-1", "X1-H1");
    public static TerminalConnection X2_H2 = new TerminalConnection("b-2", "X2-H2");
    public static TerminalConnection X3_H3 = new TerminalConnection("c-3", "X3-H3", X1_H1, X2_H2);

    public static TerminalConnection H1_H3 = new TerminalConnection("1-3", "H1-H3");
    public static TerminalConnection H2_H1 = new TerminalConnection("2-1", "H2-H1");
    public static TerminalConnection H3_H2 = new TerminalConnection("3-2", "H3-H2", H1_H3, H2_H1);
    public static TerminalConnection X1_X3 = new TerminalConnection("a-c", "X1-X3");
    public static TerminalConnection X2_X1 = new TerminalConnection("b-a", "X2-X1");
    public static TerminalConnection X3_X2 = new TerminalConnection("c-b", "X3-X2", X1_X3, X2_X1);

    /// <summary>
    /// A standalone entry with no links, used for a channel that measures nothing.
    /// </summary>
    public static TerminalConnection Unused = new TerminalConnection("n-n", "?-?");   
}
