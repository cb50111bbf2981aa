/*
 * Turns GraphData into a Graph holding image bytes tagged with the data's GraphType. Standard and
 * bar charts are first built as OxyPlot models by GraphBase and then exported as 1600×1000 JPEG at
 * 200 dpi. Thermal-print charts are built as ScottPlot plots by ThermalPrintGraph and rendered to
 * PNG at the caller's width and height. The PNG and SVG exporters for OxyPlot models use their own
 * fixed sizes.
 */
using OxyPlot;
using OxyPlot.SkiaSharp;

namespace Peldetix.Service.Graphs;

public static class GraphCreator
{
    public static Graph CreateStandardGraph(GraphData data)
    {
        var model = GraphBase.CreateStandardGraph(data);
        return new Graph(data.GraphType, data: CreateImage(model));
    }

    public static Graph CreateMagneticBalanceBarGraph(GraphData data)
    {
        var model = GraphBase.CreateMagneticBalanceBarGraph(data);
        return new Graph(data.GraphType, data: CreateImage(model));
    }

    /// <summary>
    /// Every OxyPlot model in this class goes through this single method, so it sets the output
    /// format for both public OxyPlot graph methods.
    /// </summary>
    private static byte[] CreateImage(PlotModel model)
    {
        return CreateJpeg(model);
    }

    public static Graph CreateStandardThermalPrintGraph(GraphData data, int width, int height)
    {
        // The ScottPlot plot is disposed once its bytes are taken, so it is not kept past the
        // call.
        using var plot = ThermalPrintGraph.CreatePlot(data);
        return new Graph(data.GraphType, data: CreateBitmap(plot, width, height));
    }

    public static Graph CreateMagneticBalanceThermalPrintGraph(GraphData data, int width, int height)
    {
        using var plot = ThermalPrintGraph.CreateMagneticBalancePlot(data);
        return new Graph(data.GraphType, data: CreateBitmap(plot, width, height));
    }

    private static byte[] CreatePng(PlotModel model)
    {
        var pngExporter = new PngExporter
        {
            Width = 1600,
            Height = 1000,
            Dpi = 200,
            UseTextShaping = true
        };

        // The capacity only preallocates the buffer; the stream grows if the image is larger.
        using var stream = new MemoryStream(200000);
        pngExporter.Export(model, stream);
        return stream.ToArray();
    }

    private static byte[] CreateJpeg(PlotModel model)
    {
        var pngExporter = new JpegExporter
        {
            Width = 1600,
            Height = 1000,
            Dpi = 200,
            Quality = 95
        };

        using var stream = new MemoryStream(200000);
        pngExporter.Export(model, stream);
        return stream.ToArray();
    }

    private static byte[] CreateSvg(PlotModel model)
    {
        // INFO: UseVerticalTextAlignmentWorkaround must be used to avoid text Y axis offset when
        // importing the .svg to ESC.POS-EPC tool
        var renderContext = new SkiaRenderContext
        {
            DpiScale = 200,
            UseTextShaping = true
        };

        var svgExporter = new OxyPlot.SvgExporter
        {
            Width = 800,
            Height = 480,
            TextMeasurer = renderContext,
            UseVerticalTextAlignmentWorkaround = true
        };

        using var stream = new MemoryStream(100000);
        svgExporter.Export(model, stream);
        return stream.ToArray().Skip(3).ToArray();
    }

    private static byte[] CreateSkiaSvg(PlotModel model)
    {
        var svgExporter = new OxyPlot.SkiaSharp.SvgExporter
        {
            Width = 800,
            Height = 480
        };

        using var stream = new MemoryStream(100000);
        svgExporter.Export(model, stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Renders the ScottPlot plot at the requested pixel size and returns PNG bytes.
    /// </summary>
    private static byte[] CreateBitmap(ScottPlot.Plot plot, int width, int height)
    {
        return plot.GetImageBytes(width, height, ScottPlot.ImageFormat.Png);
    }
}
