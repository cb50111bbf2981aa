/*
 * Creates auto transformer test objects as a single shared factory instance. The factory reports
 * the object kind, a display name and a converter for the stored model type. It also turns a
 * stored model plus a test plan into an initialized method info, and lists the types to publish in
 * the API schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.TestObject.AutoTransformer.DbModels;
using Peldetix.TestObject.Contracts;
using Peldetix.TestObject.DbModels;
#pragma warning disable 1591

namespace Peldetix.TestObject.AutoTransformer;

public class AutoTransformerFactory : ITestObjectFactory
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the private constructor at most once, even when
    /// several threads read Instance at the same time.
    /// </summary>
    private static readonly Lazy<AutoTransformerFactory> lazy =
        new Lazy<AutoTransformerFactory>(() => new AutoTransformerFactory());
    
    public static AutoTransformerFactory Instance => lazy.Value;

    private AutoTransformerFactory()
    {
        ITestObjectFactory.CheckFactory(this);
    }

    public TestObjectKind Kind { get; } = TestObjectKind.AutoTransformer;
    
    public string TypeName { get; } = "Auto Transformer";

    public TypeConverter<TestObjectModel> DbModelTypeConverter { get; } = new(typeof(AutoTransformerModel));

    public TestObjectMethodInfo CreateTestObjectInfo(TestObjectModel testObject, TestPlan testPlan)
    {
        // The as-cast yields null for any other model type, which turns into an ArgumentException.
        // Initialize must run before the object is returned, because Configuration stays null
        // until then.
        AutoTransformerMethodInfo methodInfo = new AutoTransformerMethodInfo(testObject as AutoTransformerModel ?? throw new ArgumentException("Invalid test object.", nameof(testObject)), testPlan.HSideWindingIndex, testPlan.XSideWindingIndex);
        methodInfo.Initialize();
        return methodInfo;
    }

    private const string _typeName = "Auto Transformer";

    /// <summary>
    /// Collects public, non-abstract types from this assembly whose namespace ends in ".Dtos". The
    /// model type lives outside those namespaces, so it is added by hand.
    /// </summary>
    public List<Type> GetOpenApiKnownTypes()
    {
        List<Type> types = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
        types.Add(typeof(AutoTransformerModel));
        return types;
    }
}
