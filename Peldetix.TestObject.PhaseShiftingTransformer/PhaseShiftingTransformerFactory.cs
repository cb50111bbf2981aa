/*
 * Creates phase-shifting transformer test objects as a single shared factory instance: the object kind,
 * a display name, a converter for the stored model type, initialized method infos for a test
 * plan and the types to publish in the API schema.
 */
using System.Reflection;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.TestObject.PhaseShiftingTransformer.DbModels;
using Peldetix.TestObject.Contracts;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.PhaseShiftingTransformer;

public class PhaseShiftingTransformerFactory : ITestObjectFactory
{
    private static readonly Lazy<PhaseShiftingTransformerFactory> lazy =
        new Lazy<PhaseShiftingTransformerFactory>(() => new PhaseShiftingTransformerFactory());

    public static PhaseShiftingTransformerFactory Instance => lazy.Value;

    private PhaseShiftingTransformerFactory()
    {
        ITestObjectFactory.CheckFactory(this);
    }

    public TestObjectKind Kind { get; } = TestObjectKind.PhaseShiftingTransformer;

    public string TypeName { get; } = "Phase Shifting Transformer";

    public TypeConverter<TestObjectModel> DbModelTypeConverter { get; } = new(typeof(PhaseShiftingTransformerModel));

    public TestObjectMethodInfo CreateTestObjectInfo(TestObjectModel testObject, TestPlan testPlan)
    {
        PhaseShiftingTransformerMethodInfo methodInfo = new PhaseShiftingTransformerMethodInfo(testObject as PhaseShiftingTransformerModel ?? throw new ArgumentException("Invalid test object.", nameof(testObject)), testPlan.HSideWindingIndex, testPlan.XSideWindingIndex);
        methodInfo.Initialize();
        return methodInfo;
    }

    public List<Type> GetOpenApiKnownTypes()
    {
        List<Type> types = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
        types.Add(typeof(PhaseShiftingTransformerModel));
        return types;
    }
}
