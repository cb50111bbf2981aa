/*
 * The ratio and terminal helpers on a Dyn5 transformer: which terminals each phase connects, how
 * they are named, the nominal turns ratio and the winding resistance connections offered.
 */
using Peldetix.MeasurementMethod.DbModels;
using Xunit;

namespace Peldetix.MeasurementMethod.Tests;

public class Dyn5HelpersTests
{
    [Fact]
    public void TurnsRatioPhasesConnectTheDeltaWindingWithTheReversedStarPhase()
    {
        // Each available phase gets its own turns ratio configuration from the helper.
        var transformer = TestObjects.Dyn5();
        var methodInfo = TestObjects.MethodInfo(transformer);
        var configurations = methodInfo.AvailablePhases.ToDictionary(
            phase => phase, phase => TurnsRatioHelpers.CreateTurnsRatioPhaseConfiguration(phase, methodInfo));

        var phaseInfos = configurations.ToTurnsRatioPhaseInfos(transformer);

        // The delta H side connects phase to phase, while the star X side pairs the neutral with
        // each phase.
        Assert.Equal(["1U-1V", "1V-1W", "1W-1U"], phaseInfos.Select(x => x.HSideConnection));
        Assert.Equal(["2N-2U", "2N-2V", "2N-2W"], phaseInfos.Select(x => x.XSideConnection));
        // Delta phase voltage against star phase voltage: sqrt(3) * 10000 V / 400 V.
        Assert.Equal(43.3013, TurnsRatioHelpers.GetTurnsRatio(methodInfo, "B", 1, 0)!.Value, 4);
        // The same formula with 10500 V in place of 10000 V: sqrt(3) × 10500 / 400 = 45.4663.
        Assert.Equal(45.4663, TurnsRatioHelpers.GetTurnsRatio(methodInfo, "A", 0, 0)!.Value, 4);

        // methodInfo sees this change to the transformer. A missing X-side rated voltage makes the
        // ratio null rather than throwing.
        transformer.Windings[1].Taps[0].RatedVoltage = null;
        Assert.Null(TurnsRatioHelpers.GetTurnsRatio(methodInfo, "A", 0, 0));
    }

    [Fact]
    public void WindingResistanceConnectionsAndTheirNormalizedTerminals()
    {
        var transformer = TestObjects.Dyn5();
        var methodInfo = TestObjects.MethodInfo(transformer);

        var allowed = ConnectionHelpers.GetAllowedConnections(methodInfo.ConnectionAlternatives);

        // The expected order is H-side only, then X-side only, then both sides. A name puts the
        // H-side connection before the slash and the X-side connection after it.
        Assert.Equal(
            [
                (PowerSupplyMode.HSide, "Ph-Ph / -"),
                (PowerSupplyMode.XSide, "- / Ph-Ph"),
                (PowerSupplyMode.XSide, "- / Ph-N"),
                (PowerSupplyMode.Both, "Ph-Ph / Ph-N"),
                (PowerSupplyMode.Both, "Ph-Ph / Ph-Ph")
            ],
            allowed.Select(x => (x.PowerSupplyMode, ConnectionHelpers.CreateConnectionName(x.PowerSupplyMode, x.ConnectionEnum))));

        // Every phase is configured in phase-to-neutral mode (PPPN).
        var phaseNeutral = methodInfo.AvailablePhases
            .Select(phase => WindingResistanceHelpers.CreateWindingResistancePhaseConfiguration(phase, Transformer.ePPPN.PPPN, methodInfo))
            .ToList();
        var normalized = phaseNeutral.ToNormalizedWindingResistancePhaseInfos(transformer);
        var direct = phaseNeutral.Select(x => x.ToDirectPhaseInfo(transformer)).ToList();

        Assert.Equal(["1U-1V", "1V-1W", "1W-1U"], normalized.Select(x => x.HSideConnection));
        // The normalized form lists the X-side phase terminal before the neutral. The direct form
        // keeps neutral first ("2N-2U"), and the inverted form swaps it back.
        Assert.Equal(["2U-2N", "2V-2N", "2W-2N"], normalized.Select(x => x.XSideConnection));
        Assert.Equal("2N-2U", direct[0].XSideConnection);
        Assert.Equal("2U-2N", phaseNeutral[0].ToInvertedPhaseInfo(transformer).XSideConnection);
    }
}
