/*
 * Method info of a phase-shifting transformer for one winding pair of a test plan.
 */
using Peldetix.TestObject.PhaseShiftingTransformer.DbModels;

namespace Peldetix.TestObject.PhaseShiftingTransformer;

public class PhaseShiftingTransformerMethodInfo : TransformerMethodInfo
{
    public PhaseShiftingTransformerMethodInfo(PhaseShiftingTransformerModel testObject, int hSideWindingIndex, int xSideWindingIndex)
        : base(testObject, hSideWindingIndex, xSideWindingIndex)
    {
    }
}
