/*
 * Default and full test plans of a test object, as the server builds them for the client: one
 * plan per winding pair, with the methods that the valid licence options allow.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Factory;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PhaseShiftingTransformer.DbModels;
using Xunit;

namespace Peldetix.MeasurementMethod.Tests;

public class TestPlanTests
{
    /// <summary>
    /// What the licence service reports valid when only the firmware licence is.
    /// </summary>
    private static readonly LicenseOption[] FirmwareOptions = LicenseGroup.AvailableOptions
        .Where(x => x.Group == Device.Driver.DrabeDex.License.eLicGroup.Firmware)
        .Select(x => x.Option)
        .ToArray();

    private static readonly LicenseOption[] AllOptions = Enum.GetValues<LicenseOption>();

    private static List<MeasurementKind> Kinds(ICollection<TestPlan> plans) =>
        Assert.Single(plans).Measurements.Select(x => x.Kind).ToList();

    [Fact]
    public void PowerTransformerPlansHonourTheValidLicenceOptions()
    {
        var transformer = TestObjects.Dyn5();

        Assert.Empty(Kinds(transformer.CreateDefaultTestPlans([])));
        Assert.Empty(Kinds(transformer.CreateFullTestPlans([])));

        Assert.Equal([MeasurementKind.MB, MeasurementKind.WindingResistance, MeasurementKind.TrRatio],
            Kinds(transformer.CreateDefaultTestPlans(FirmwareOptions)));
        Assert.Equal(
            [
                MeasurementKind.MB, MeasurementKind.WindingResistance, MeasurementKind.TrRatio, MeasurementKind.TrRatio,
                MeasurementKind.WrInterval, MeasurementKind.Demagnetization
            ],
            Kinds(transformer.CreateFullTestPlans(FirmwareOptions)));
        Assert.Equal(
            [
                MeasurementKind.MB, MeasurementKind.WindingResistance, MeasurementKind.TrRatio, MeasurementKind.TrRatio,
                MeasurementKind.WrInterval, MeasurementKind.Demagnetization, MeasurementKind.FRSL,
                MeasurementKind.SciShortCircuitImpedance, MeasurementKind.HeatRunTest
            ],
            Kinds(transformer.CreateFullTestPlans(AllOptions)));
    }

    [Fact]
    public void EveryWindingPairWithTheFirstWindingGetsAPlanAndPhaseShiftVariantsUseTheirKind()
    {
        var threeWindings = TestObjects.Dyn5();
        threeWindings.Windings = [.. threeWindings.Windings, new TransformerWinding(threeWindings.Windings[1])];

        var plans = threeWindings.CreateDefaultTestPlans(FirmwareOptions);

        Assert.Equal([(0, 1), (0, 2)], plans.Select(x => (x.HSideWindingIndex, x.XSideWindingIndex)));

        var pst = new PhaseShiftingTransformerModel
        {
            Name = "PST",
            PhaseCount = 3,
            Windings = TestObjects.Dyn5().Windings
        };

        // The phase-shift variants of magnetic balance and turns ratio are made by their kinds'
        // factories; the butterfly variant is not activated.
        Assert.Equal([MeasurementKind.MB, MeasurementKind.TrRatio], Kinds(pst.CreateFullTestPlans(FirmwareOptions)));
    }
}
