/*
 * Round-trips a DatabaseExport through JSON with the model serializer options and checks that the
 * version, the test object's concrete model type and the results' ids survive.
 */
using System.Text.Json;
using Peldetix.Measurement.Factory.Export;
using Peldetix.Service.Models;
using Peldetix.TestObject.PowerTransformer.DbModels;
using static Peldetix.Measurement.Factory.Tests.Harness;

namespace Peldetix.Measurement.Factory.Tests;

public class ExportTests
{
    [Fact]
    public void AnExportFileReadsBackWithItsTestObjectAsTheModelOfItsKind()
    {
        // The factory registries must be initialised before the serializer can map test objects.
        InitializeOnce();
        var options = new JsonSerializerOptions(ModelSerialization.DefaultJsonSerializerOptions) { WriteIndented = true };
        // Serialised as the base TestObjectModel, so reading back has to recover
        // PowerTransformerModel from the JSON itself.
        var testObject = JsonSerializer.SerializeToElement<Peldetix.TestObject.DbModels.TestObjectModel>(PowerTransformer(), options);
        var inspection = JsonSerializer.SerializeToElement(new { _id = "testobject_1.inspection_1" });
        var export = new DatabaseExport
        {
            Date = DateTimeOffset.Now,
            TestObjects = [new DatabaseTestObject { TestObject = testObject, Inspections = [new DatabaseInspection { Inspection = inspection, Results = [inspection] }] }]
        };

        var read = JsonSerializer.Deserialize<DatabaseExport>(JsonSerializer.Serialize(export, options), options)!;

        // Version is never set here, yet it reads back as CurrentVersion.
        Assert.Equal(DatabaseExport.CurrentVersion, read.Version);
        var readTestObject = Assert.Single(read.TestObjects);
        Assert.Equal("testobject_1", Assert.IsType<PowerTransformerModel>(readTestObject.TestObjectModel).Id);
        Assert.Equal("testobject_1.inspection_1", Assert.Single(Assert.Single(readTestObject.Inspections).Results).GetProperty("_id").GetString());
        // A missing test object reads as none, which the import logs and skips.
        Assert.Null(new DatabaseTestObject().TestObjectModel);
    }
}
