/*
 * Pairs each supported winding combination with its wiring table, which has one entry per
 * connection kind. Each entry names the energized terminal pair and the pairs measured on channel
 * 1 and channel 2, with Unused marking an idle channel. The three static tables are gathered in
 * AllCombinations, where a caller picks a table by its winding combination and then looks up an
 * entry by connection.
 */
using System.Linq;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.TestObject.AutoTransformer;

public class AutoTransformerConfiguration
{
    public AutoTransformerConfiguration(strWindingCombi windingCombi, TerminalCombination[] terminals)
    {
        WindingCombi = windingCombi;
        Terminals = terminals;
    }

    public strWindingCombi WindingCombi { get; }

    public TerminalCombination[] Terminals { get; }

    /// <summary>
    /// Single throws when no entry matches, so callers check ContainsConnectionCombination first;
    /// despite the nullable return type, this never returns null.
    /// </summary>
    public TerminalCombination? GetConnectionCombination(ePPPN connection)
    {
        return Terminals.Single(x => x.Connection == connection);
    }

    /// <summary>
    /// SingleOrDefault also throws when two entries share a connection, so each table must list
    /// every connection at most once.
    /// </summary>
    public bool ContainsConnectionCombination(ePPPN connection)
    {
        return Terminals.SingleOrDefault(x => x.Connection == connection) != null;
    }

    /// <summary>
    /// In every table, the RH and RHX rows measure on channel 1 only and the RX row measures on
    /// channel 2 only; the other channel is Unused.
    /// </summary>
    public static AutoTransformerConfiguration Ssa = new AutoTransformerConfiguration(strWindingCombi.Combi_S_sa, [
        // RSerie
        new TerminalCombination(ePPPN.AH1H0_Rs_Rc, TerminalConnection.H1_H2, TerminalConnection.H1_X1, TerminalConnection.X1_X2),

        // RInline
        new TerminalCombination(ePPPN.AX1X0_Rc_Ri, TerminalConnection.X1_X2, TerminalConnection.H1_H2, TerminalConnection.X1_H1),

        // RH
        new TerminalCombination(ePPPN.AH1H0_Rsc, TerminalConnection.H1_H2, TerminalConnection.H1_H2, TerminalConnection.Unused),

        // RHX
        new TerminalCombination(ePPPN.AH1X1_Rsi, TerminalConnection.H1_X1, TerminalConnection.H1_X1, TerminalConnection.Unused),

        // RX
        new TerminalCombination(ePPPN.AX1X0_Rci, TerminalConnection.X1_X2, TerminalConnection.Unused, TerminalConnection.X1_X2)
    ]);

    public static AutoTransformerConfiguration Ynya = new AutoTransformerConfiguration(strWindingCombi.Combi_Ynya, [
        // RSerie
        new TerminalCombination(ePPPN.AH1H0_Rs_Rc, TerminalConnection.H1_H0, TerminalConnection.H1_X1, TerminalConnection.X1_X0),

        // RInline
        new TerminalCombination(ePPPN.AX1X0_Rc_Ri, TerminalConnection.X1_X0, TerminalConnection.H1_H0, TerminalConnection.X1_H1),

        // RH
        new TerminalCombination(ePPPN.AH1H0_Rsc, TerminalConnection.H1_H0, TerminalConnection.H1_H0, TerminalConnection.Unused),

        // RHX
        new TerminalCombination(ePPPN.AH1X1_Rsi, TerminalConnection.H1_X1, TerminalConnection.H1_X1, TerminalConnection.Unused),

        // RX
        new TerminalCombination(ePPPN.AX1X0_Rci, TerminalConnection.X1_X0, TerminalConnection.Unused, TerminalConnection.X1_X0)
    ]);

    /// <summary>
    /// Here the measured pairs can differ from the energized pair: RSerie energizes H1-H2 but reads
    /// X1-X3 on channel 2, and RH reads H1-H3 on channel 1.
    /// </summary>
    public static AutoTransformerConfiguration Yya = new AutoTransformerConfiguration(strWindingCombi.Combi_Y_Ya, [
        // RSerie
        new TerminalCombination(ePPPN.AH1H0_Rs_Rc, TerminalConnection.H1_H2, TerminalConnection.H1_X1, TerminalConnection.X1_X3),

        // RInline
        new TerminalCombination(ePPPN.AX1X0_Rc_Ri, TerminalConnection.X1_X2, TerminalConnection.H1_H3, TerminalConnection.X1_H1),

        // RH
        new TerminalCombination(ePPPN.AH1H0_Rsc, TerminalConnection.H1_H2, TerminalConnection.H1_H3, TerminalConnection.Unused),

        // RHX
        new TerminalCombination(ePPPN.AH1X1_Rsi, TerminalConnection.H1_X1, TerminalConnection.H1_X1, TerminalConnection.Unused),

        // RX
        new TerminalCombination(ePPPN.AX1X0_Rci, TerminalConnection.X1_X2, TerminalConnection.Unused, TerminalConnection.X1_X3)
    ]);

    /// <summary>
    /// Static initializers run in text order, so this array must stay below the three tables;
    /// placed above them, it would hold nulls.
    /// </summary>
    public static AutoTransformerConfiguration[] AllCombinations = [Ssa, Ynya, Yya];
}
