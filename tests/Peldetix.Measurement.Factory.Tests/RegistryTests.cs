/*
 * Checks that the one-time initialization fills every static registry the program looks kinds up
 * in. These are the short-name table, the JSON converters for methods, results, tables, settings
 * updates and test objects, and the OpenAPI known types. A stored inspection and test object are
 * then sent through the default serializer options to show the registrations take effect. Each
 * factory kind is created for a matching test object, and the default and full test plans of a
 * three-winding transformer are checked with the full licence set and with a reduced one.
 */
using System.Text.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.JsonConverters;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.JsonConverters;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.MeasurementMethod.TurnsRatio.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject.AutoTransformer.DbModels;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.JsonConverters;
using Peldetix.TestObject.PhaseShiftingTransformer.DbModels;
using Peldetix.TestObject.PowerTransformer.DbModels;
using static Peldetix.Measurement.Factory.Tests.Harness;

namespace Peldetix.Measurement.Factory.Tests;

public class RegistryTests
{
    /// <summary>
    /// The twelve kinds expected to have a factory. The dictionary checks sort both sides, so the
    /// order here does not matter, and the theory below runs once for each entry.
    /// </summary>
    private static readonly MeasurementKind[] FactoryKinds =
    [
        MeasurementKind.Demagnetization, MeasurementKind.MB, MeasurementKind.TrRatio, MeasurementKind.WindingResistance,
        MeasurementKind.WrInterval, MeasurementKind.WRA, MeasurementKind.SciShortCircuitImpedance,
        MeasurementKind.DynamicResistanceMeasurement, MeasurementKind.FRSL, MeasurementKind.TurnsRatioPst,
        MeasurementKind.WrpsResistance, MeasurementKind.HeatRunTest
    ];

    [Fact]
    public void InitializeRegistersEveryKindForStoredMethodsResultsTablesSettingsAndTestObjects()
    {
        // The assertions below read static dictionaries, so the registration step has to run
        // before them.
        InitializeOnce();

        // Twelve factories, one per kind, with distinct short names.
        Assert.Equal(FactoryKinds.Order(), MethodFactory.MethodShortNames.Keys.Order());
        // Distinct values are counted without regard to case, so two kinds whose short names
        // differ only in letter case also fail this check.
        Assert.Equal(12, MethodFactory.MethodShortNames.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.Equal(FactoryKinds.Order(), JsonMeasurementMethodConverter.DerivedMeasurementDictionary.Keys.Order());
        Assert.Equal(FactoryKinds.Order(), JsonMeasurementResultConverter.DerivedMeasurementDictionary.Keys.Order());
        Assert.Equal(FactoryKinds.Order(), JsonTableDataConverter.DerivedMeasurementDictionary.Keys.Order());
        Assert.Equal(FactoryKinds.Order(), JsonMeasurementSettingsUpdateConverter.DerivedMeasurementDictionary.Keys.Order());
        // This comparison is not sorted, unlike the measurement dictionaries, so the order in
        // which the three test object kinds are registered is part of what is checked.
        Assert.Equal([TestObjectKind.PowerTransformer, TestObjectKind.AutoTransformer, TestObjectKind.PhaseShiftingTransformer],
            JsonTestObjectModelConverter.DerivedTestObjectDictionary.Keys);

        // A stored inspection and test object read back as the types of their kinds.
        var testObject = PowerTransformer();
        var inspection = Inspection(testObject, MeasurementKind.TrRatio, MeasurementKind.SciShortCircuitImpedance);
        var options = ModelSerialization.DefaultJsonSerializerOptions;
        // The round trip goes through the options that hold the registered converters; the
        // elements must come back as the concrete method types of their stored kinds.
        var readInspection = JsonSerializer.Deserialize<InspectionModel>(JsonSerializer.Serialize(inspection, options), options)!;
        Assert.Collection(readInspection.TestPlans[0].Measurements,
            x => Assert.IsType<TrMethodModel>(x),
            x => Assert.Equal(10.0, Assert.IsType<SciMethodModel>(x).Settings.TestVoltage));
        // Serializing as TestObjectModel writes through the base type, so the test object
        // converter decides the shape; reading as the base must still yield the power transformer.
        var readTestObject = JsonSerializer.Deserialize<TestObjectModel>(JsonSerializer.Serialize<TestObjectModel>(testObject, options), options);
        Assert.IsType<PowerTransformerModel>(readTestObject);

        // The known types hold both method models and test object models.
        var knownTypes = MeasurementFactory.GetOpenApiKnownTypes();
        Assert.Contains(typeof(TrMethodModel), knownTypes);
        Assert.Contains(typeof(SciMethodModel), knownTypes);
        Assert.Contains(typeof(PhaseShiftingTransformerModel), knownTypes);
    }

    /// <summary>
    /// Turns each factory kind into a separate case of the theory below.
    /// </summary>
    public static TheoryData<MeasurementKind> AllKinds() => new(FactoryKinds);

    [Theory]
    [MemberData(nameof(AllKinds))]
    public void EachKindIsCreatedForATestObjectOfItsKind(MeasurementKind kind)
    {
        // Three-phase with two H-side taps: the dynamic resistance test needs a tap changer and
        // magnetic balance three phases.
        TestObjectModel testObject = kind switch
        {
            MeasurementKind.WRA => Transformer<AutoTransformerModel>(Winding(WindingType.StarNull, 110000, 115500), Winding(WindingType.StarAuto, 11000)),
            MeasurementKind.TurnsRatioPst or MeasurementKind.WrpsResistance =>
                Transformer<PhaseShiftingTransformerModel>(Winding(WindingType.Star, 110000, 115500), Winding(WindingType.Star, 110000)),
            _ => PowerTransformer()
        };
        // The plan puts winding 0 on the H side and winding 1 on the X side; for the auto
        // transformer that pairs the star-null winding with the star-auto winding.
        var methodInfo = TestObjectFactory.CreateTestObjectInfo(testObject, new TestPlan { HSideWindingIndex = 0, XSideWindingIndex = 1 });

        // Creation gets the harness's full licence set, the same one under which the full plan
        // below includes FRSL, SCI and the heat run.
        var model = MeasurementFactory.CreateNewMethod(kind, methodInfo, AllOptions);

        Assert.NotNull(model);
        Assert.Equal(kind, model.Kind);
        Assert.True(model.TestCount > 0);
        // Clone has to return the same concrete type, not the base.
        Assert.IsType(model.GetType(), model.Clone());
        Assert.True(MethodFactory.GetMeasurementMethodType(kind).IsAssignableTo(typeof(TestObjectMethodBase)));
        // A null logger is enough here, because only the creation of the result provider is
        // checked.
        Assert.NotNull(MethodFactory.CreateResultProviderType(kind, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance));
    }

    [Fact]
    public void TestPlansPairWinding0WithEachOtherWindingAndLeaveOutUnlicensedMethods()
    {
        var tertiary = Winding(WindingType.Delta, 400);
        tertiary.PhaseDisplacement = 11;
        var testObject = Transformer<PowerTransformerModel>(Winding(WindingType.Star, 110000), Winding(WindingType.Star, 11000), tertiary);

        var defaultPlans = testObject.CreateDefaultTestPlans(AllOptions).ToList();
        Assert.Equal([(0, 1), (0, 2)], defaultPlans.Select(x => (x.HSideWindingIndex, x.XSideWindingIndex)));
        Assert.Equal([MeasurementKind.MB, MeasurementKind.WindingResistance, MeasurementKind.TrRatio],
            defaultPlans[0].Measurements.Select(x => x.Kind));

        // The full plan appends the extended methods; the phase-shift variant of the turns ratio
        // is run by the turns-ratio factory. Without their licences FRSL, SCI and the heat run
        // are left out instead of failing the plan.
        var fullPlan = testObject.CreateFullTestPlans(AllOptions).First();
        // Nine entries: the three default methods, a second TrRatio for the phase-shift variant,
        // then WrInterval, Demagnetization, FRSL, SCI and the heat run, in exactly this order.
        Assert.Equal([MeasurementKind.MB, MeasurementKind.WindingResistance, MeasurementKind.TrRatio, MeasurementKind.TrRatio,
                MeasurementKind.WrInterval, MeasurementKind.Demagnetization, MeasurementKind.FRSL, MeasurementKind.SciShortCircuitImpedance, MeasurementKind.HeatRunTest],
            fullPlan.Measurements.Select(x => x.Kind));
        // This licence set covers turns ratio, OLTC, and winding resistance with demagnetization,
        // but not FRSL, SCI or the heat run.
        var firmwarePlan = testObject.CreateFullTestPlans([LicenseOption.Firmware, LicenseOption.TurnsRatio, LicenseOption.OLTC, LicenseOption.WindingResistanceDemagnetization]).First();
        Assert.DoesNotContain(firmwarePlan.Measurements, x => x.Kind is MeasurementKind.FRSL or MeasurementKind.SciShortCircuitImpedance or MeasurementKind.HeatRunTest);
        Assert.Contains(firmwarePlan.Measurements, x => x.Kind == MeasurementKind.TrRatio);
    }
}
