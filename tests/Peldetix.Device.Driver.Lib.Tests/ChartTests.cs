/*
 * Renders charts to bitmaps and checks pixels at positions derived from the chart's canvas
 * rectangle rather than comparing whole images. IsColor allows a difference of up to 59 per
 * channel so that anti-aliased edges still match. Near searches a small square around a point,
 * which absorbs rounding between the test's mapping and the chart's own mapping.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Peldetix.Device.Driver.Lib.Chart;
using Xunit;

namespace Peldetix.Device.Driver.Lib.Tests;

/// <summary>
/// The chart bitmap of the thermal-print graphs, built the way the report graphs build it.
/// </summary>
public class ChartTests
{
    /// <summary>
    /// Example: (30, 40, 200) counts as Blue (0, 0, 255), since each difference is below 60.
    /// </summary>
    private static bool IsColor(Color c, Color want) =>
        Math.Abs(c.R - want.R) < 60 && Math.Abs(c.G - want.G) < 60 && Math.Abs(c.B - want.B) < 60;

    /// <summary>
    /// Checks the (2r+1)² pixels around (x, y). GetPixel throws outside the bitmap, so points must
    /// lie at least r inside it.
    /// </summary>
    private static bool Near(Bitmap bmp, int x, int y, Color want, int r = 2)
    {
        for (int dx = -r; dx <= r; dx++)
            for (int dy = -r; dy <= r; dy++)
                if (IsColor(bmp.GetPixel(x + dx, y + dy), want)) return true;
        return false;
    }

    [Fact]
    public void XY_series_are_drawn_at_their_values()
    {
        using var chart = new Chart.Chart(640, 384, FontFamily.GenericMonospace, 12f)
        {
            LegendPosition = Position.North,
            ShowLegendBorder = false,
            GridLineStyle = DashStyle.Custom,
            GridDashPattern = new[] { 5f, 5f },
            YAxisMin = 0,
            YAxisMax = 100,
            YScaleIntervals = 5,
            XAxisMax = 10,
        };

        var blue = new Series("A", Color.Blue, ChartType.XY, ScatterShape.Circle) { ShowSeriesLine = true, SeriesLineWidth = 2, ScatterShapeSize = 11 };
        blue.AddXY(2, 20);
        blue.AddXY(8, 80);
        blue.AddXY(9, float.NaN); // no value: not drawn
        chart.AddSeries(blue);

        var labels = new Series("", ChartType.XY) { ShowXLabel = true, SeriesScatterShape = ScatterShape.None, ShowLegend = false };
        for (int x = 0; x <= 10; x += 2) labels.AddXY(x, 0, $"{x}s");
        chart.AddSeries(labels);

        var bmp = chart.GetBitmap();
        var canvas = chart.ChartArea.CanvasRect;

        // The canvas must leave margins on all four sides for the legend and the labels.
        Assert.True(canvas.Left > 0 && canvas.Right < 640 && canvas.Top > 0 && canvas.Bottom < 384);
        // With YAxisMin at 0, the zero line is the canvas bottom, which the Y mapping below relies
        // on.
        Assert.Equal(canvas.Bottom, chart.ChartArea.YCenterPixelLocation);

        // Maps 0..10 onto the canvas width. Example: Left 60, Width 500 gives X(2) = 60 + 100 =
        // 160.
        int X(double x) => canvas.Left + (int)(canvas.Width * x / 10);
        // Maps 0..100 upward from the bottom. Example: Bottom 340, Height 300 gives Y(20) = 340 −
        // 60 = 280.
        int Y(double y) => canvas.Bottom - (int)(canvas.Height * y / 100);

        // the marks, and the line between them
        Assert.True(Near(bmp, X(2), Y(20), Color.Blue));
        Assert.True(Near(bmp, X(8), Y(80), Color.Blue));
        // (5, 50) lies on the straight line from (2, 20) to (8, 80), so blue there shows the
        // series line is drawn.
        Assert.True(Near(bmp, X(5), Y(50), Color.Blue));
        // The NaN point at x = 9 must leave no mark, here checked 10 px above the bottom within
        // radius 4.
        Assert.False(Near(bmp, X(9), Y(0) - 10, Color.Blue, 4));
        // (5, 20) is off the line, so blue there would mean marks or the line were drawn in the
        // wrong place.
        Assert.False(Near(bmp, X(5), Y(20), Color.Blue, 4));

        // the legend entry above the canvas
        var legendMark = Enumerable.Range(0, canvas.Top).Any(y => Enumerable.Range(0, 640).Any(x => IsColor(bmp.GetPixel(x, y), Color.Blue)));
        Assert.True(legendMark);
    }

    [Fact]
    public void Fifth_legend_entry_starts_the_second_row_at_the_left()
    {
        using var chart = new Chart.Chart(640, 384, FontFamily.GenericMonospace, 12f) { LegendPosition = Position.North, ShowLegendBorder = false, XAxisMax = 10 };
        foreach (var c in new[] { Color.Blue, Color.Green, Color.Blue, Color.Green, Color.Red })
            chart.AddSeries(new Series("S", c, ChartType.XY, ScatterShape.None));

        var bmp = chart.GetBitmap();
        var canvas = chart.ChartArea.CanvasRect;

        // the red mark lies in the first quarter of the legend, below the first row
        var red = Enumerable.Range(0, canvas.Top).SelectMany(y => Enumerable.Range(0, 640).Where(x => IsColor(bmp.GetPixel(x, y), Color.Red))).ToList();
        Assert.NotEmpty(red);
        Assert.All(red, x => Assert.InRange(x, canvas.Left, canvas.Left + canvas.Width / 4));
    }
}
