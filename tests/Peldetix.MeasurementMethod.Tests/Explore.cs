using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.PowerTransformer.DbModels;
using Xunit;
using Xunit.Abstractions;

public class Explore(ITestOutputHelper output)
{
    [Fact]
    public void Dump()
    {
        var model = new PowerTransformerModel
        {
            Name = "T1", PhaseCount = 3, NamingScheme = NamingScheme.IecNamingScheme,
            Windings =
            [
                new TransformerWinding { Enabled = true, WindingType = WindingType.Delta, Taps = [new TransformerTap { Label = "1", RatedVoltage = 10000 }] },
                new TransformerWinding { Enabled = true, WindingType = WindingType.StarNull, PhaseDisplacement = 5, Taps = [new TransformerTap { Label = "1", RatedVoltage = 400 }] },
            ]
        };
        var info = (TransformerMethodInfo)PowerTransformerFactory.Instance.CreateTestObjectInfo(model, new TestPlan { HSideWindingIndex = 0, XSideWindingIndex = 1 });
        output.WriteLine($"{info.TrafoCombination} {info.VectorGroup} alt={string.Join(',', info.ConnectionAlternatives)}");
        foreach (var ph in info.AvailablePhases)
        {
            var c = TurnsRatioHelpers.CreateTurnsRatioPhaseConfiguration(ph, info);
            output.WriteLine($"TR {ph}: {c.HSideTerminalConfig} / {c.XSideTerminalConfig} ratio={TurnsRatioHelpers.GetTurnsRatio(info, ph, 0, 0)}");
            foreach (var alt in info.ConnectionAlternatives)
            {
                var w = WindingResistanceHelpers.CreateWindingResistancePhaseConfiguration(ph, alt, info);
                output.WriteLine($"  WR {alt} {ph}: {w.HSideTerminalConfig} / {w.XSideTerminalConfig}");
            }
        }
        var dict = new Dictionary<string, Peldetix.MeasurementMethod.DbModels.TurnsRatioPhaseConfiguration>();
        foreach (var ph in info.AvailablePhases) dict[ph] = TurnsRatioHelpers.CreateTurnsRatioPhaseConfiguration(ph, info);
        foreach (var pi in dict.ToTurnsRatioPhaseInfos(model)) output.WriteLine($"PI {pi.Phase}: {pi.HSideConnection} | {pi.XSideConnection}");
        foreach (var a in ConnectionHelpers.GetAllowedConnections(info.ConnectionAlternatives)) output.WriteLine($"AC {a.PowerSupplyMode} {a.ConnectionEnum} {a.Name}");
    }
}
