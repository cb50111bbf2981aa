/*
 * Abstract base holding the test object that derived info classes work on; the public setter lets
 * it be replaced after construction.
 */
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject;

public abstract class TestObjectMethodInfo
{
    protected TestObjectMethodInfo(TestObjectModel testObject)
    {
        TestObject = testObject;
    }

    public TestObjectModel TestObject { get; set; }
}
