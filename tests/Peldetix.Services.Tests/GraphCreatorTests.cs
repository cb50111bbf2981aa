/*
 * Checks GraphCreator's output and input checks: a line graph comes out as JPEG, a thermal print
 * graph as a PNG of the requested size, and a magnetic balance graph with a missing bar is
 * refused; AxisRange is checked for skipping NaN. CreateLineGraphData builds the shared input for
 * the first two tests.
 */
using Peldetix.Service.Graphs;
using Xunit;

namespace Peldetix.Services.Tests;

public class GraphCreatorTests
{
    private static GraphData CreateLineGraphData()
    {
        var data = new GraphData { Title = "Resistance", GraphType = "Test-Graph" };
        data.XAxis.Label = "Time [s]";
        data.XAxis.ValueType = AxisValueType.Time;
        data.XAxis.Range = AxisRange.GetFixAxisRange(0, 10);
        data.YAxis.Label = "R [Ω]";
        data.YAxis.ValueType = AxisValueType.Float;
        data.YAxis.Range = new GraphAxisRange(0.1f, 0.5f);
        var serie = new GraphSerie("Phase A", "#FF0000");
        for (var x = 0; x <= 10; x++)
            serie.Points.Add(new GraphPoint(x, 0.1f + x * 0.04f));
        data.Series.Add(serie);
        return data;
    }

    [Fact]
    public void StandardGraphIsExportedAsJpeg()
    {
        var graph = GraphCreator.CreateStandardGraph(CreateLineGraphData());

        Assert.Equal("Test-Graph", graph.Type);
        // More than 1000 bytes asks for more than a bare image header.
        Assert.True(graph.Data.Length > 1000);
        // JPEG files start with FF D8 FF.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, graph.Data.Take(3).ToArray());
    }

    [Fact]
    public void ThermalPrintGraphIsAPngOfThePrinterSize()
    {
        var graph = GraphCreator.CreateStandardThermalPrintGraph(CreateLineGraphData(), 640, 384);

        // PNG files start with 89 'P' 'N' 'G'; the width and height follow in the header.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, graph.Data.Take(4).ToArray());
        // In a PNG the 8-byte signature and the IHDR chunk's length and type come first, so the
        // big-endian width sits at byte 16 and the height at byte 20.
        Assert.Equal(640, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(graph.Data.AsSpan(16, 4)));
        Assert.Equal(384, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(graph.Data.AsSpan(20, 4)));
    }

    [Fact]
    public void MagneticBalanceGraphRefusesAPhaseWithoutTwoBars()
    {
        var data = new GraphData { GraphType = "MB" };
        // Eight categories: three pairs of phases with an empty label between pairs.
        data.XAxis.Values = ["A", "B", "", "A", "C", "", "B", "C"];
        data.XAxis.Range = AxisRange.GetFullCategoryAxisRange(data.XAxis.Values.Count);
        data.YAxis.Range = new GraphAxisRange(0, 1);
        // Each phase gets one bar series and one limit line at 0.5; only the third phase's bar
        // series is one point short.
        for (var phase = 0; phase < 3; phase++)
        {
            var serie = new GraphSerie(string.Empty, "#0000FF", false, SerieType.Bar);
            serie.Points.Add(new GraphPoint(0, 0.4f));
            // The last phase lacks its second bar.
            if (phase < 2)
                serie.Points.Add(new GraphPoint(1, 0.6f));
            data.Series.Add(serie);

            var limits = new GraphSerie(string.Empty, "#000000");
            limits.Points.Add(new GraphPoint(0, 0.5f));
            limits.Points.Add(new GraphPoint(1, 0.5f));
            data.Limits.Add(limits);
        }

        Assert.Throws<InvalidDataException>(() => GraphCreator.CreateMagneticBalanceBarGraph(data));
    }

    [Fact]
    public void AxisRangeLeavesOutMissingValues()
    {
        var range = new AxisRange();
        // NaN is passed over, so the range is 0.3 to 0.5 rather than NaN.
        range.UpdateMinMax([0.3f, float.NaN, 0.5f]);

        Assert.Equal(new ValueRange(0.3f, 0.5f), range.GetRange());
    }
}
