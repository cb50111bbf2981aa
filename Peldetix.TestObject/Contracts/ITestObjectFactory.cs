/*
 * Contract for a factory that handles one test-object kind. It supplies the kind's type name, a
 * JSON type converter, the OpenAPI known types and method info built from a test plan. The default
 * CheckFactory passes the instance to a protected static check.
 */
using System;
using System.Collections.Generic;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.TestObject.DbModels;

namespace Peldetix.TestObject.Contracts;

public interface ITestObjectFactory
{
    TestObjectKind Kind { get; }
    string TypeName { get; }
    TestObjectMethodInfo CreateTestObjectInfo(TestObjectModel testObject, TestPlan testPlan);
    TypeConverter<TestObjectModel> DbModelTypeConverter { get; }
    List<Type> GetOpenApiKnownTypes();

    void CheckFactory()
    {
        CheckFactory(this);
    }

    protected static void CheckFactory(ITestObjectFactory factory)
    {

    }
}
