using Peldetix.Device.Driver.DrabeDex.DRM;
using Xunit;

namespace Peldetix.Device.Driver.DrabeDex.Tests;

/// <summary>
/// The dynamic resistance measurement's stream conversion and its resistance analysis, on plain data.
/// </summary>
public class DrmTests
{
    [Fact]
    public void ConvertedV1File_KeepsItsChannelAndIacValues()
    {
        // One V1 block of the I2 channel: sync with zero scale, then 100 samples of Iac +16384 and
        // -16384 (raw 768 and 256), then the section end and the end of transfer.
        var fab = new List<byte> { 0x06, 0x20, 0, 0, 0, 0, 0 };
        for (int i = 0; i < 100; i++)
            fab.AddRange(new byte[] { 0x40, (byte)(i % 2 == 0 ? 6 : 2), 0 });
        fab.AddRange(new byte[] { 0x0A, 0x01 });
        var file = Path.Combine(Path.GetTempPath(), $"drm-{Guid.NewGuid():N}.fab");
        File.WriteAllBytes(file, fab.ToArray());
        try
        {
            DRM_ConvertV1.Convert_fab_fab2(file);
            var parsed = new DRM_ParseStream();
            parsed.Parse_from_Stream_V2(File.ReadAllBytes(Path.ChangeExtension(file, ".fab2")));

            Assert.Equal('2', parsed.Data.Ch_I);
            var iac = parsed.Data.Imo.MinMax(new DRM_TickRange(0, 99));
            Assert.Equal((-16384, 16384), (iac.Min, iac.Max));
        }
        finally
        {
            File.Delete(file);
            File.Delete(Path.ChangeExtension(file, ".fab2"));
        }
    }

    [Fact]
    public void ReAnalysedTrace_KeepsTheRw1OfTheFirstAnalysis()
    {
        // 100 samples of 1 Ω before the switching corner, 3 Ω from it on.
        var values = Enumerable.Range(0, 400).Select(i => i < 100 ? 1f : 3f).ToArray();
        var trace = new DRM_Results_Trace(default, "RDRM", DRM_Tick.TickPeriod_s, 100, values);
        var r = new DRM_Results_DRM_R(trace);

        r.ReAnalylzeData(trace);

        Assert.Equal(1.0, r.Rw1, 9);
    }

    [Fact]
    public void TraceWithoutTrigger_GivesNoValue()
    {
        // What the no-trigger paths return: no samples, level NaN.
        var trace = new DRM_Results_Trace(default, "RDRM", DRM_Tick.TickPeriod_s, 0, Array.Empty<float>());

        Assert.True(float.IsNaN(trace.GetValue(0)));
    }
}
