/*
 * Holds the object kind constant and a check on the winding indexes of a method info.
 */
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.AutoTransformer;

public static class AutoTransformerHelpers
{
    public const TestObjectKind AutoTransformerKind = TestObjectKind.AutoTransformer;

    /// <summary>
    /// True only for H side index 0 with X side index 1; any other pair, such as 1 and 0, gives
    /// false.
    /// </summary>
    public static bool IsAutoTransformerTestPlan(AutoTransformerMethodInfo methodInfo)
    {
        return methodInfo.HSideWindingIndex == 0 && methodInfo.XSideWindingIndex == 1;
    }
}
