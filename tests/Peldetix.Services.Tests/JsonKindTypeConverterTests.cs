/*
 * Checks that JSON written with ModelSerialization's default options carries a test object's kind
 * and is read back as the type registered for that kind, and how a kind with no registered type is
 * handled for test objects and for measurement results. The static constructor registers the auto
 * transformer type before any test here runs.
 */
using System.Text.Json;
using Peldetix.Common.Json;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject.AutoTransformer.DbModels;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.JsonConverters;
using Xunit;

namespace Peldetix.Services.Tests;

public class JsonKindTypeConverterTests
{
    static JsonKindTypeConverterTests()
    {
        // DerivedTestObjectDictionary is static, so this assignment holds for every test in the
        // process; RepositoryServiceTests sets the same single entry.
        JsonTestObjectModelConverter.DerivedTestObjectDictionary = new()
        {
            [TestObjectKind.AutoTransformer] = new TypeConverter<TestObjectModel>(typeof(AutoTransformerModel))
        };
    }

    [Fact]
    public void TestObjectIsReadBackAsTheTypeOfItsKind()
    {
        TestObjectModel testObject = new AutoTransformerModel { Name = "T1", SerialNumber = "SN-7", PhaseCount = 3, MaxRatedPower = 40000 };

        var json = JsonSerializer.Serialize(testObject, ModelSerialization.DefaultJsonSerializerOptions);
        var readBack = JsonSerializer.Deserialize<TestObjectModel>(json, ModelSerialization.DefaultJsonSerializerOptions);

        // The kind is written as its name, and the reader picks AutoTransformerModel from it.
        Assert.Contains("\"kind\":\"AutoTransformer\"", json);
        var autoTransformer = Assert.IsType<AutoTransformerModel>(readBack);
        Assert.Equal("T1", autoTransformer.Name);
        Assert.Equal("SN-7", autoTransformer.SerialNumber);
        Assert.Equal(3, autoTransformer.PhaseCount);
        Assert.Equal(40000, autoTransformer.MaxRatedPower);
    }

    [Fact]
    public void UnknownKindGoesToTheUnknownTypeOrIsRefused()
    {
        // Reactor has no entry in the dictionary registered above.
        const string json = "{\"name\":\"R1\",\"kind\":\"Reactor\",\"coreType\":\"shell\"}";

        // Test objects have a type for kinds this program does not know, which keeps their data.
        var testObject = JsonSerializer.Deserialize<TestObjectModel>(json, ModelSerialization.DefaultJsonSerializerOptions);
        var unknown = Assert.IsType<UnknownTestObjectModel>(testObject);
        Assert.Equal("Reactor", unknown.Kind);
        Assert.Equal("shell", unknown.UnknownProperties["coreType"].GetString());

        // Measurement results have none.
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize<MeasurementResultBase>(json, ModelSerialization.DefaultJsonSerializerOptions));
    }
}
