/*
 * Extends the transformer method info with the auto transformer model and the wiring table that
 * fits its winding combination. After Initialize, it builds the terminal assignment for one phase
 * and one measurement. When the phase is empty or no wiring fits, it returns an empty assignment.
 */
using System.Linq;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.TestObject.AutoTransformer.DbModels;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.AutoTransformer;

public class AutoTransformerMethodInfo : TransformerMethodInfo
{
    public AutoTransformerMethodInfo(AutoTransformerModel testObject, int hSideWindingIndex, int xSideWindingIndex)
        : base(testObject, hSideWindingIndex, xSideWindingIndex)
    {
        AutoTransformer = testObject;
    }

    public AutoTransformerModel AutoTransformer { get; init; }
    
    public AutoTransformerConfiguration? Configuration { get; private set; }
    
    /// <summary>
    /// Runs the base initialization before reading TrafoCombination. Configuration stays null when
    /// no table has this winding combination.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();
        Configuration = AutoTransformerConfiguration.AllCombinations.SingleOrDefault(x => x.WindingCombi == TrafoCombination.WindingCombi);
    }

    /// <summary>
    /// The caller passes pppn separately from measure, and the two should agree, as GetConnection
    /// derives them. An empty or null phase, a missing table or a connection not in the table each
    /// yield an assignment with only the phase set.
    /// </summary>
    public AutoPhaseConfiguration CreateAutoPhaseConfiguration(ePPPN pppn, string phase, AutoMeasure measure)
    {
        if (string.IsNullOrEmpty(phase))
        {
            return AutoWindingResistanceHelpers.GetEmptyAutoPhaseConfiguration(phase);
        }
        
        if (Configuration == null || !Configuration.ContainsConnectionCombination(pppn))
        {
            return AutoWindingResistanceHelpers.GetEmptyAutoPhaseConfiguration(phase);
        }

        // The check above guarantees exactly one match, so Single does not throw here and the
        // result is non-null.
        TerminalCombination combination = Configuration.GetConnectionCombination(pppn)!;

        return AutoWindingResistanceHelpers.CreateAutoPhaseConfiguration(phase, measure, combination);
    }
}
