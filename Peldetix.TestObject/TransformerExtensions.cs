/*
 * Extension and helper methods that read phases, vector groups, terminal naming and tap details
 * from a transformer model. Phases are the fixed letters A, B and C, cut down to the transformer's
 * phase count. Winding combination lookups go through the standard held in StandardManager.Actual.
 * ActivateNamingScheme writes this transformer's terminal names into the shared
 * TerminalNames.Actual, so code that reads that static afterwards sees this transformer's scheme.
 */
using System.Linq;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.Dtos;

namespace Peldetix.TestObject;

public static class TransformerExtensions
{
    public static readonly List<string> AllPhases = ["A", "B", "C"];

    public static int GetPhaseIndex(char phase)
    {
        return GetPhaseIndex($"{phase}");
    }

    /// <summary>
    /// Returns -1 when the text is not exactly A, B or C; the match is case sensitive, so "a" also
    /// gives -1.
    /// </summary>
    public static int GetPhaseIndex(this string phase)
    {
        return AllPhases.FindIndex(x => x == phase);
    }

    public static string[] GetAvailablePhases(this TransformerModel transformer)
    {
        return AllPhases.Take(transformer.PhaseCount).ToArray();
    }

    /// <summary>
    /// Only the second winding's type decides, and a transformer with fewer than two windings is
    /// never treated as an autotransformer.
    /// </summary>
    public static bool IsAutoTransformer(this TransformerModel transformer)
    {
        return transformer.WindingCount() >= 2 &&
               transformer.Windings[1].WindingType is WindingType.StarAuto or WindingType.SingleAuto;
    }

    // ---- Helper methods
    public static TrafoCombinations? GetTrafoCombination(this TransformerModel transformer, int hSideWindingIndex, int xSideWindingIndex)
    {
        var hSideWinding = transformer.Windings[hSideWindingIndex];
        var xSideWinding = transformer.Windings[xSideWindingIndex];

        var id1 = hSideWinding.Winding;
        var id2 = xSideWinding.Winding;

        return StandardManager.Actual.GetTrafoCombination(id1, id2);
    }

    public static VectorGroups? GetVectorGroup(this TransformerModel transformer, int hSideWindingIndex, int xSideWindingIndex)
    {
        var trafoCombination = transformer.GetTrafoCombination(hSideWindingIndex, xSideWindingIndex);
        if (trafoCombination == null)
        {
            return null; // no combination exist
        }

        return transformer.GetVectorGroup(trafoCombination, transformer.Windings[xSideWindingIndex].PhaseDisplacement);
    }

    /// <summary>
    /// The vector group is matched by its Bez text against the displacement written as a plain
    /// number; for example, displacement 11 looks for "11". SingleOrDefault gives null when nothing
    /// matches and throws if more than one entry matches.
    /// </summary>
    public static VectorGroups? GetVectorGroup(this TransformerModel transformer, TrafoCombinations trafoCombination, int phaseDisplacement)
    {
        var vectorGroup = trafoCombination.WindingCombi.VG.SingleOrDefault(x => x.Bez == phaseDisplacement.ToString());

        return vectorGroup;
    }

    public static TerminalNames GetTerminalNames(this TransformerModel transformer)
    {
        return transformer.NamingScheme.TerminalNames;
    }

    public static void ActivateNamingScheme(this TransformerModel transformer)
    {
        TerminalNames.Actual = transformer.GetTerminalNames();
    }

    public static TapInfo GetTapInfo(this TransformerModel transformer, int windingIndex, int tapIndex)
    {
        if (windingIndex < 0 || windingIndex >= transformer.Windings.Length) return TapInfo.Unknown;

        return transformer.Windings[windingIndex].GetTapInfo(tapIndex);
    }
}
