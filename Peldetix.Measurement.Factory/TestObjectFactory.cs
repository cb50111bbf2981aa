using Peldetix.Measurement.DbModels;
using Peldetix.TestObject;
using Peldetix.TestObject.AutoTransformer;
using Peldetix.TestObject.Contracts;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.JsonConverters;
using Peldetix.TestObject.PhaseShiftingTransformer;
using Peldetix.TestObject.PowerTransformer;

namespace Peldetix.Measurement.Factory;

/// <summary>
/// Registry of the test-object factories, keyed by test-object kind, as MethodFactory is for the
/// measurement methods.
/// </summary>
public static class TestObjectFactory
{
    /// <summary>
    /// Every factory's Kind must be unique, because the dictionary built below from this list
    /// throws on a duplicate key during type initialisation.
    /// </summary>
    private static readonly List<ITestObjectFactory> TestObjectFactories =
    [
        PowerTransformerFactory.Instance,
        AutoTransformerFactory.Instance,
        PhaseShiftingTransformerFactory.Instance
    ];

    private static Dictionary<TestObjectKind, ITestObjectFactory> Factories { get; } =
        TestObjectFactories.ToDictionary(factory => factory.Kind);

    /// <summary>
    /// Gives the JSON converter of the test objects its kind-to-type map.
    /// </summary>
    internal static void ConfigureTestObjects()
    {
        JsonTestObjectModelConverter.DerivedTestObjectDictionary = TestObjectFactories.ToDictionary(
            factory => factory.Kind, factory => factory.DbModelTypeConverter);
    }

    /// <summary>
    /// The method info of the test object for the winding pair of the test plan, built by the
    /// factory of the test object's kind.
    /// </summary>
    public static TestObjectMethodInfo CreateTestObjectInfo(TestObjectModel testObject, TestPlan testPlan) =>
        GetTestObjectFactory(testObject.Kind).CreateTestObjectInfo(testObject, testPlan);

    internal static List<Type> GetOpenApiKnownTypes()
    {
        List<Type> types = [];
        foreach (ITestObjectFactory factory in TestObjectFactories)
        {
            types.AddRange(factory.GetOpenApiKnownTypes());
        }

        return types;
    }

    private static ITestObjectFactory GetTestObjectFactory(TestObjectKind kind)
    {
        if (Factories.TryGetValue(kind, out ITestObjectFactory? factory))
        {
            return factory;
        }

        throw new ArgumentOutOfRangeException(nameof(kind), kind, $"Invalid test object kind: '{kind}'");
    }
}
