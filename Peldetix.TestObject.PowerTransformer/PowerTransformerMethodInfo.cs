/*
 * Method info of a power transformer for one winding pair of a test plan.
 */
using Peldetix.TestObject.PowerTransformer.DbModels;

namespace Peldetix.TestObject.PowerTransformer;

public class PowerTransformerMethodInfo : TransformerMethodInfo
{
    public PowerTransformerMethodInfo(PowerTransformerModel testObject, int hSideWindingIndex, int xSideWindingIndex)
        : base(testObject, hSideWindingIndex, xSideWindingIndex)
    {
    }
}
