/*
 * Stored inspections and test objects are read back through the kind converters: the kind picks
 * the concrete model, an unknown method kind is refused, an unknown test object kind is kept.
 */
using System.Text.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.JsonConverters;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.WindingResistance;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.JsonConverters;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.PowerTransformer.DbModels;
using Xunit;

namespace Peldetix.MeasurementMethod.Tests;

public class JsonKindConverterTests
{
    /// <summary>
    /// Runs once before any test in the class and fills process-wide static dictionaries. Only the
    /// FRSL and winding resistance kinds are registered, so every other method kind is unknown to
    /// these tests.
    /// </summary>
    static JsonKindConverterTests()
    {
        // As the server's startup registers the kinds (MethodFactory / TestObjectFactory).
        JsonMeasurementMethodConverter.DerivedMeasurementDictionary = new[] { FrslFactory.Instance, (Contracts.IMeasurementMethodFactory)WrFactory.Instance }
            .ToDictionary(x => x.Kind, x => x.DbMethodModelTypeConverter);
        JsonTestObjectModelConverter.DerivedTestObjectDictionary = new()
        {
            [PowerTransformerFactory.Instance.Kind] = PowerTransformerFactory.Instance.DbModelTypeConverter
        };
    }

    private static readonly JsonSerializerOptions Options = ModelSerialization.DefaultJsonSerializerOptions;

    /// <summary>
    /// Sets values that differ from a new method's (results id, two completed tests, test voltage
    /// 12.5, a last test time with a one-hour offset) so a lossy round trip would show. Winding
    /// resistance comes first in the plan, then FRSL.
    /// </summary>
    private static InspectionModel CreateInspection()
    {
        var methodInfo = TestObjects.MethodInfo(TestObjects.Dyn5());
        var validOptions = new[] { LicenseOption.Firmware, LicenseOption.FrequencyResponseOfStrayLosses };
        var frsl = FrslFactory.Instance.CreateNewMethod(methodInfo, validOptions);
        var wr = WrFactory.Instance.CreateNewMethod(methodInfo, validOptions);
        frsl.ResultsId = "testobject:1.inspection:1.results_frsl_1";
        frsl.TestsCompleted = 2;
        ((FrslMethodModel)frsl).Settings.TestVoltage = 12.5;
        frsl.LastTestTime = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(1));
        return new InspectionModel
        {
            Id = "testobject:1.inspection:1",
            Name = "Commissioning",
            TestPlans = [new TestPlan { HSideWindingIndex = 0, XSideWindingIndex = 1, Measurements = [wr, frsl] }]
        };
    }

    [Fact]
    public void StoredInspectionWithSeveralKindsRoundTrips()
    {
        var inspection = CreateInspection();

        // Serialized and read back through the kind converters.
        var json = JsonSerializer.Serialize(inspection, Options);
        var read = JsonSerializer.Deserialize<InspectionModel>(json, Options)!;

        var measurements = read.TestPlans.Single().Measurements;
        Assert.Equal([MeasurementKind.WindingResistance, MeasurementKind.FRSL], measurements.Select(x => x.Kind));
        Assert.IsType(WrFactory.Instance.DbMethodModelTypeConverter.ConcreteType, measurements[0]);
        var frsl = Assert.IsType<FrslMethodModel>(measurements[1]);
        var original = (FrslMethodModel)inspection.TestPlans[0].Measurements[1];
        Assert.Equal(original.ResultsId, frsl.ResultsId);
        Assert.Equal(original.TestCount, frsl.TestCount);
        Assert.Equal(2, frsl.TestsCompleted);
        Assert.Equal(original.LastTestTime, frsl.LastTestTime);
        Assert.Equal(original.Settings.TestVoltage, frsl.Settings.TestVoltage);
        // Serializing the read copy must give the identical text, so nothing is dropped, reordered
        // or reformatted.
        Assert.Equal(json, JsonSerializer.Serialize(read, Options));
    }

    [Theory]
    [InlineData("NoSuchKind")]
    [InlineData("MbButterfly")] // a kind that no factory serves
    public void UnknownMethodKindIsRefused(string kind)
    {
        // The $$ raw string keeps single braces literal and interpolates only {{kind}}.
        var json = $$"""{"_id":"i","name":"x","testPlans":[{"hSideWindingIndex":0,"xSideWindingIndex":1,"measurements":[{"kind":"{{kind}}","title":"?"}]}]}""";

        // ThrowsAny also accepts exceptions derived from JsonException.
        Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<InspectionModel>(json, Options));
    }

    [Fact]
    public void TestObjectsAreReadAsTheirKindAndUnknownKindsKeepTheirData()
    {
        // Serialized through the base type so the converter writes the kind, and the kind then
        // picks PowerTransformerModel on reading.
        var json = JsonSerializer.Serialize<TestObjectModel>(TestObjects.Dyn5(), Options);
        var transformer = Assert.IsType<PowerTransformerModel>(JsonSerializer.Deserialize<TestObjectModel>(json, Options));
        Assert.Equal(2, transformer.WindingCount());
        Assert.Equal(TapChangerType.OnLoad, transformer.Windings[0].TapChanger!.Type);

        // "Reactor" has no registered factory, so it becomes an UnknownTestObjectModel. Its extra
        // property is kept and written back out.
        var unknownJson = """{"_id":"t2","kind":"Reactor","name":"R1","inductance":0.5}""";
        var unknown = Assert.IsType<UnknownTestObjectModel>(JsonSerializer.Deserialize<TestObjectModel>(unknownJson, Options));
        Assert.Equal("R1", unknown.Name);
        Assert.Contains("\"inductance\":0.5", JsonSerializer.Serialize<TestObjectModel>(unknown, Options));
    }

    [Fact]
    public void ACopyOfATestObjectOfAnUnknownKindKeepsItsKind()
    {
        var unknown = JsonSerializer.Deserialize<TestObjectModel>("""{"_id":"t2","kind":"Reactor","name":"R1"}""", Options)!;

        // The clone is serialized, not the deserialized object, so Clone must keep the kind.
        Assert.Contains("\"kind\":\"Reactor\"", JsonSerializer.Serialize<TestObjectModel>(unknown.Clone(), Options));
    }

    [Fact]
    public void TemplateOfAnInspectionHasFreshMethodsOfTheSameKinds()
    {
        var inspection = CreateInspection();

        // The template should hold new methods of the same types, without a results id or
        // completed tests, none equal to an original, but with the same test counts.
        var template = TestObjects.Dyn5().CreateTemplate(inspection);

        var methods = template.TestPlans.Single().Measurements;
        var originals = inspection.TestPlans.Single().Measurements;
        Assert.Equal(originals.Select(x => x.GetType()), methods.Select(x => x.GetType()));
        Assert.All(methods, m => Assert.Null(m.ResultsId));
        Assert.All(methods, m => Assert.Equal(0, m.TestsCompleted));
        Assert.All(methods, m => Assert.DoesNotContain(m, originals));
        Assert.Equal(originals.Select(x => x.TestCount), methods.Select(x => x.TestCount));
    }
}
