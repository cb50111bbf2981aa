using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Peldetix.Device.Driver.Lib.Chart
{
    public enum ChartType
    {
        Bar,
        Line,
        Pie,
        Scatter,
        /// <summary>
        /// x/y points: drawn by the scatter renderer (Val = x, LabelValue = y).
        /// </summary>
        XY = Scatter
    }

    public enum Position
    {
        Top,
        Bottom,
        Left,
        Right,
        North = Top
    }

    public enum ScatterShape
    {
        Diamond,
        DiamondFilled,
        Square,
        SquareFilled,
        Circle,
        CircleFilled,
        Triangle,
        TriangleFilled,
        Plus,
        Plus1,
        Plus2,
        Cross,
        Cross1,
        Cross2,
        NoMark,
        NoMarkNoColor,
        Star,
        /// <summary>No mark on the points (line or labels only).</summary>
        None = NoMark,
        /// <summary>A dashed line without marks; the legend shows the label only.</summary>
        Dash = NoMarkNoColor
    }

    /// <summary>
    /// One data series: a list of points with the way they are drawn.
    /// </summary>
    public class Series : List<PointObject>
    {
        public string SeriesLabel { get; set; }

        public Color SeriesColor { get; set; } = Color.Empty;

        public ChartType ChartType { get; set; }

        public ScatterShape SeriesScatterShape { get; set; }

        public int ScatterShapeSize { get; set; } = 8;

        public int SeriesLineWidth { get; set; } = 1;

        public DashStyle LineStyle { get; set; } = DashStyle.Solid;

        /// <summary>
        /// Dash and gap lengths (in line widths) for LineStyle Custom.
        /// </summary>
        public float[] DashPattern { get; set; }

        public bool ShowSeriesLine { get; set; }

        public bool ShowXLabel { get; set; }

        public bool ShowLegend { get; set; } = true;

        public Series(string label, ChartType chartType)
        {
            SeriesLabel = label;
            ChartType = chartType;
        }

        public Series(string label, Color color, ChartType chartType, ScatterShape shape)
            : this(label, chartType)
        {
            SeriesColor = color;
            SeriesScatterShape = shape;
        }

        /// <summary>
        /// Adds a point; for bar, line and pie charts Val is the value and Label the x text.
        /// </summary>
        public void AddValue(double val, string label = null)
        {
            Add(new PointObject() { Val = (float)val, LabelValue = (float)val, Label = label ?? string.Empty });
        }

        /// <summary>
        /// Adds an x/y point: Val is x, LabelValue is y, Label the text shown under x.
        /// </summary>
        public void AddXY(double x, double y, string label = null)
        {
            Add(new PointObject() { Val = (float)x, LabelValue = (float)y, Label = label ?? string.Empty });
        }
    }

    /// <summary>
    /// Pixel layout of the drawing area.
    /// </summary>
    public class ChartArea
    {
        /// <summary>
        /// The rectangle the series are drawn into.
        /// </summary>
        public Rectangle CanvasRect;

        /// <summary>
        /// Pixel row of the value 0 (may lie outside CanvasRect).
        /// </summary>
        public int YCenterPixelLocation;
    }

    /// <summary>
    /// Drawing attributes the renderers read.
    /// </summary>
    public class ChartAttributes
    {
        private readonly Chart _chart;

        public ChartAttributes(Chart chart)
        {
            _chart = chart;
        }

        public Font XAxisFont { get; set; }

        public Font YAxisFont { get; set; }

        public bool ChartFilled { get; set; }

        public bool ChartShowBorder { get; set; }

        public Color ChartBorderColor { get; set; } = Color.Black;

        public bool ShowLegend { get; set; } = true;

        public int ChartBarSeriesSpacing { get; set; } = 4;

        public int ChartPieSegmentResolution { get; set; } = 60;

        public bool ShowXScale => _chart.Series.Any(s => s.ShowXLabel);

        public int NumberOfBarSeries => Math.Max(1, _chart.Series.Count(s => s.ChartType == ChartType.Bar));

        public int SeriesLargestBarCount => Math.Max(1, _chart.Series.Where(s => s.ChartType == ChartType.Bar).Select(s => s.Count).DefaultIfEmpty(1).Max());

        public float SeriesValueRange
        {
            get
            {
                var r = _chart.YAxisMax - _chart.YAxisMin;
                return r > 0 ? r : 1;
            }
        }

        public int FontHeight(Graphics g, Font font) => (int)Math.Ceiling(g.MeasureString("Xg", font).Height);
    }

    /// <summary>
    /// A chart drawn into a bitmap (for the thermal printer): y axis with grid and scale, the
    /// series by their chart type, the x labels of the series that show them, and a legend.
    /// </summary>
    public class Chart : IDisposable
    {
        /// <summary>
        /// Colours of series that have none of their own, by series index.
        /// </summary>
        public static readonly Color[] Colors =
        {
            Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Brown,
            Color.DarkCyan, Color.Magenta, Color.Olive, Color.Navy, Color.Maroon, Color.Teal,
            Color.Gray, Color.Black, Color.DarkGreen, Color.DarkBlue
        };

        private const int Padding = 4;

        private readonly Bitmap _bitmap;
        private readonly Legend _legend;

        public int Width { get; }
        public int Height { get; }

        public Graphics Graphics { get; }

        public List<Series> Series { get; } = new List<Series>();

        public ChartArea ChartArea { get; } = new ChartArea();

        public ChartAttributes ChartAttr { get; }

        public float YAxisMin { get; set; }
        public float YAxisMax { get; set; } = 1;

        /// <summary>
        /// x value at the right edge (x starts at 0 on the left edge).
        /// </summary>
        public float XAxisMax { get; set; } = 1;

        /// <summary>
        /// Number of intervals of the y scale (grid lines between min and max).
        /// </summary>
        public int YScaleIntervals { get; set; } = 5;

        /// <summary>
        /// Pixel width kept free left of the canvas for the y scale; 0 measures the labels.
        /// </summary>
        public int YScaleSpace { get; set; }

        public string YAxisFormat { get; set; } = "G4";

        /// <summary>
        /// Formats a y scale value; null uses YAxisFormat.
        /// </summary>
        public Func<double, string> FormaterYAxis { get; set; }

        public bool ShowBorder { get; set; } = true;

        public Color BorderColor { get; set; } = Color.Black;

        public Color BackColor { get; set; } = Color.White;

        public DashStyle GridLineStyle { get; set; } = DashStyle.Solid;

        public float[] GridDashPattern { get; set; }

        public Color GridColor { get; set; } = Color.Black;

        public Position LegendPosition
        {
            get => _legend.Position;
            set => _legend.Position = value;
        }

        public bool ShowLegendBorder
        {
            get => _legend.ShowLegendBorder;
            set => _legend.ShowLegendBorder = value;
        }

        public Chart(int width, int height, FontFamily fontFamily, float fontSize)
        {
            Width = width;
            Height = height;
            _bitmap = new Bitmap(width, height);
            Graphics = Graphics.FromImage(_bitmap);
            ChartAttr = new ChartAttributes(this)
            {
                XAxisFont = new Font(fontFamily, fontSize, GraphicsUnit.Pixel),
                YAxisFont = new Font(fontFamily, fontSize, GraphicsUnit.Pixel),
            };
            _legend = new Legend(this);
            _legend.Font.Dispose();
            _legend.Font = new Font(fontFamily, fontSize, GraphicsUnit.Pixel);
        }

        public void AddSeries(Series s)
        {
            Series.Add(s);
        }

        /// <summary>
        /// Pixel width of a text in the y axis font.
        /// </summary>
        public int StringWidth(string text)
        {
            return (int)Math.Ceiling(Graphics.MeasureString(text ?? string.Empty, ChartAttr.YAxisFont).Width);
        }

        private string FormatY(double value) => FormaterYAxis != null ? FormaterYAxis(value) : value.ToString(YAxisFormat);

        private double[] YScaleValues()
        {
            var n = Math.Max(1, YScaleIntervals);
            var step = (YAxisMax - YAxisMin) / (double)n;
            return Enumerable.Range(0, n + 1).Select(i => YAxisMin + i * step).ToArray();
        }

        /// <summary>
        /// Lays out the canvas: the y scale on the left, x labels and legend below or above.
        /// </summary>
        private void CalcLayout()
        {
            var fontHeight = ChartAttr.FontHeight(Graphics, ChartAttr.YAxisFont);
            var yScaleWidth = YScaleSpace > 0 ? YScaleSpace : YScaleValues().Max(v => StringWidth(FormatY(v)));

            var left = yScaleWidth + 2 * Padding;
            var top = fontHeight / 2 + 1;
            var bottom = Height - 1;
            var right = Width - fontHeight / 2 - 1;

            if (ChartAttr.ShowXScale)
            {
                bottom -= fontHeight + 5;
                // room for the half of an x label centred on the right edge
                var lastLabel = Series.Where(s => s.ShowXLabel && s.Count > 0).Select(s => s[s.Count - 1].Label).DefaultIfEmpty("").Max(l => StringWidth(l));
                right = Math.Min(right, Width - 1 - lastLabel / 2);
            }

            var legendHeight = _legend.Height;
            switch (LegendPosition)
            {
                case Position.Top:
                    top = Math.Max(top, legendHeight + Padding);
                    break;
                case Position.Bottom:
                    if (legendHeight > 0) bottom -= legendHeight + fontHeight / 2;
                    break;
                case Position.Left:
                    if (legendHeight > 0) left += _legend.Margin == 0 ? _legend.MarginDefault : _legend.Margin;
                    break;
                case Position.Right:
                    if (legendHeight > 0) right -= (_legend.Margin == 0 ? _legend.MarginDefault : _legend.Margin) + fontHeight;
                    break;
            }

            ChartArea.CanvasRect = new Rectangle(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
            ChartArea.YCenterPixelLocation = ChartArea.CanvasRect.Bottom - (int)((0 - YAxisMin) * ChartArea.CanvasRect.Height / ChartAttr.SeriesValueRange);
        }

        private void DrawYScale()
        {
            using var brush = new SolidBrush(Color.Black);
            using var pen = new Pen(GridColor) { DashStyle = GridLineStyle };
            if (GridLineStyle == DashStyle.Custom && GridDashPattern is { Length: > 0 })
                pen.DashPattern = GridDashPattern;

            var rect = ChartArea.CanvasRect;
            foreach (var v in YScaleValues())
            {
                var y = rect.Bottom - (int)Math.Round((v - YAxisMin) * rect.Height / ChartAttr.SeriesValueRange);
                if (y > rect.Top && y < rect.Bottom)
                    Graphics.DrawLine(pen, rect.Left, y, rect.Right, y);

                var text = FormatY(v);
                var size = Graphics.MeasureString(text, ChartAttr.YAxisFont);
                Graphics.DrawString(text, ChartAttr.YAxisFont, brush, rect.Left - Padding - size.Width, y - size.Height / 2);
            }
        }

        /// <summary>
        /// Draws the chart and returns its bitmap (owned by the chart: disposed with it).
        /// </summary>
        public Bitmap GetBitmap()
        {
            Graphics.Clear(BackColor);
            Graphics.SmoothingMode = SmoothingMode.None;

            CalcLayout();
            if (Series.Count == 0 || Series.All(s => s.ChartType != ChartType.Pie))
                DrawYScale();

            int barSeries = 0;
            bool pieDrawn = false;
            for (int i = 0; i < Series.Count; i++)
            {
                var s = Series[i];
                switch (s.ChartType)
                {
                    case ChartType.Bar:
                        new Bar(this).DrawSeries(s, i, barSeries++);
                        break;
                    case ChartType.Line:
                        new Line(this).DrawSeries(s, i);
                        break;
                    case ChartType.Pie:
                        if (!pieDrawn) new Pie(this).DrawSeries();
                        pieDrawn = true;
                        break;
                    default:
                        new Scatter(this).DrawSeries(s, i);
                        break;
                }
            }

            if (ShowBorder && !pieDrawn)
            {
                using var pen = new Pen(BorderColor);
                Graphics.DrawRectangle(pen, ChartArea.CanvasRect);
            }

            _legend.Draw();
            Graphics.Flush();
            return _bitmap;
        }

        public void Dispose()
        {
            Graphics.Dispose();
            _bitmap.Dispose();
            ChartAttr.XAxisFont?.Dispose();
            ChartAttr.YAxisFont?.Dispose();
            _legend.Font?.Dispose();
        }
    }
}
