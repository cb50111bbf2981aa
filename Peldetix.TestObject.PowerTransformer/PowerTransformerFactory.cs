/*
 * Creates power transformer test objects as a single shared factory instance: the object kind,
 * a display name, a converter for the stored model type, initialized method infos for a test
 * plan and the types to publish in the API schema.
 */
using System.Reflection;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.TestObject.PowerTransformer.DbModels;
using Peldetix.TestObject.Contracts;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.PowerTransformer;

public class PowerTransformerFactory : ITestObjectFactory
{
    private static readonly Lazy<PowerTransformerFactory> lazy =
        new Lazy<PowerTransformerFactory>(() => new PowerTransformerFactory());

    public static PowerTransformerFactory Instance => lazy.Value;

    private PowerTransformerFactory()
    {
        ITestObjectFactory.CheckFactory(this);
    }

    public TestObjectKind Kind { get; } = TestObjectKind.PowerTransformer;

    public string TypeName { get; } = "Power Transformer";

    public TypeConverter<TestObjectModel> DbModelTypeConverter { get; } = new(typeof(PowerTransformerModel));

    public TestObjectMethodInfo CreateTestObjectInfo(TestObjectModel testObject, TestPlan testPlan)
    {
        PowerTransformerMethodInfo methodInfo = new PowerTransformerMethodInfo(testObject as PowerTransformerModel ?? throw new ArgumentException("Invalid test object.", nameof(testObject)), testPlan.HSideWindingIndex, testPlan.XSideWindingIndex);
        methodInfo.Initialize();
        return methodInfo;
    }

    public List<Type> GetOpenApiKnownTypes()
    {
        List<Type> types = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
        types.Add(typeof(PowerTransformerModel));
        return types;
    }
}
