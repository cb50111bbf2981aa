/*
 * Plots one series as an x/y scatter. Each point's x is Val scaled against the chart's XAxisMax,
 * and its y is LabelValue scaled by canvas height over SeriesValueRange from the center line, both
 * clamped to the canvas. Each point can be joined to the previous one by a line using the series'
 * width, dash style and optional custom dash pattern. It can also be marked with a shape and
 * labelled under the axis, with overlapping labels suppressed. The static marker helpers are also
 * called by Legend to draw scatter swatches.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Peldetix.Device.Driver.Lib.Chart
{
    public class Scatter
    {
        private readonly Chart _chart;

        public Scatter(Chart parent)
        {
            _chart = parent;
        }

        /// <summary>
        /// Clamps a y pixel into the area's Top to Bottom range.
        /// </summary>
        private int CheckChartBoundaries(int yCoord, Rectangle area)
        {
            if (yCoord < area.Top)
                return area.Top;
            if (yCoord > area.Bottom)
                return area.Bottom;
            return yCoord;
        }

        /// <summary>
        /// Clamps an x pixel into the area's Left to Right range, so values above XAxisMax sit on
        /// the right edge.
        /// </summary>
        private int CheckChartBoundariesX(int xCoord, Rectangle area)
        {
            if (xCoord < area.Left)
                return area.Left;
            if (xCoord > area.Right)
                return area.Right;
            return xCoord;
        }

        /// <summary>
        /// Markers are centered on (x, y) inside a size × size box. Fill and outline are drawn
        /// independently, and outlines use a 2-pixel pen in the same color.
        /// </summary>
        public static void DrawCircle(Graphics g, int x, int y, int size, Color c, bool Border, bool Fill)
        {
            var r = size / 2;
            var rect = new Rectangle(x - r, y - r, size, size);
            if (Fill) { using var myBrush = new SolidBrush(c); g.FillEllipse(myBrush, rect); }
            if (Border) { using var myPen = new Pen(c, 2); g.DrawEllipse(myPen, rect); }
        }

        public static void DrawDiamond(Graphics g, int x, int y, int size, Color c, bool Border, bool Fill)
        {
            var r = size / 2;
            // The diamond's vertices sit r = size / 2 above, right of, below and left of the
            // center.
            var diamond = new[] { new Point(x, y - r), new Point(x + r, y), new Point(x, y + r), new Point(x - r, y) };
            if (Fill) { using var myBrush = new SolidBrush(c); g.FillPolygon(myBrush, diamond); }
            if (Border) { using var myPen = new Pen(c, 2); g.DrawPolygon(myPen, diamond); }
        }

        public void DrawSeries(Series s, int seriesIndex)
        {
            double yAxelPixelsPerUnit;
            // Pixels per y unit are canvas height over the value range, the same scale Line uses.
            if (_chart.Series[0].Count > 1)
            {
                yAxelPixelsPerUnit = _chart.ChartArea.CanvasRect.Height / (double)_chart.ChartAttr.SeriesValueRange;
            }
            else
            {
                yAxelPixelsPerUnit = _chart.ChartArea.CanvasRect.Height / (double)_chart.ChartAttr.SeriesValueRange;
            }

            var cIndex = 0;
            // Holds the previous plotted point, which becomes the start of the next connecting
            // line. cIndex counts handled points, so the first one gets no line.
            var xPosition1 = _chart.ChartArea.CanvasRect.Left;
            var yPosition1 = _chart.ChartArea.YCenterPixelLocation;
            // Right edge of the last drawn x label; a new label is drawn only if its left edge
            // lies beyond this value.
            var lastLabelDrawingX = 0f;

            var color = s.SeriesColor == Color.Empty ? Chart.Colors[seriesIndex] : s.SeriesColor;

            using var lPen = new Pen(color, s.SeriesLineWidth)
            {
                DashStyle = s.LineStyle
            };
            // a dash pattern turns any pen into a dashed one: only for custom dashes
            if (s.LineStyle == DashStyle.Custom && s.DashPattern is { Length: > 0 })
                lPen.DashPattern = s.DashPattern;

            foreach (var point in s)
            {
                // Points whose LabelValue is NaN are skipped entirely and do not advance cIndex,
                // so the line connects the plotted points on either side of them.
                if (!double.IsNaN((double)point.LabelValue))
                {
                    // Any exception while handling a point is caught. That point's remaining steps
                    // are skipped, cIndex still advances and the loop goes on with the next point.
                    try
                    {
                        //calculate points
                        var pointX = _chart.ChartArea.CanvasRect.Left + (int)(_chart.ChartArea.CanvasRect.Width * point.Val / _chart.XAxisMax);
                        pointX = CheckChartBoundariesX(pointX, _chart.ChartArea.CanvasRect);
                        var pointY = _chart.ChartArea.YCenterPixelLocation - (int)(point.LabelValue * yAxelPixelsPerUnit);
                        pointY = CheckChartBoundaries(pointY, _chart.ChartArea.CanvasRect);
                        var size = s.ScatterShapeSize;

                        if (s.ShowSeriesLine)
                        {
                            // A one-point series with ShowSeriesLine draws a horizontal line
                            // across the whole canvas at that point's y.
                            if (s.Count == 1)
                            {
                                _chart.Graphics.DrawLine(lPen, _chart.ChartArea.CanvasRect.Left, pointY, _chart.ChartArea.CanvasRect.Right, pointY);
                            }
                            else if (cIndex > 0)
                            {
                                _chart.Graphics.DrawLine(lPen, xPosition1, yPosition1, pointX, pointY);
                            }
                        }
                        // Updated even when no line was drawn, so the next segment always starts
                        // at this point.
                        xPosition1 = pointX;
                        yPosition1 = pointY;

                        //mark points
                        switch (s.SeriesScatterShape)
                        {
                            case ScatterShape.Diamond: DrawDiamond(_chart.Graphics, pointX, pointY, size, color, true, false); break;
                            case ScatterShape.DiamondFilled: DrawDiamond(_chart.Graphics, pointX, pointY, size, color, true, true); break;
                            case ScatterShape.Square: DrawSquare(_chart.Graphics, pointX, pointY, size, color, _chart.ShowBorder, false); break;
                            case ScatterShape.SquareFilled: DrawSquare(_chart.Graphics, pointX, pointY, size, color, _chart.ShowBorder, true); break;
                            case ScatterShape.Circle: DrawCircle(_chart.Graphics, pointX, pointY, size, color, true, false); break;
                            case ScatterShape.CircleFilled: DrawCircle(_chart.Graphics, pointX, pointY, size, color, _chart.ShowBorder, true); break;
                            case ScatterShape.Triangle: DrawTriangle(_chart.Graphics, pointX, pointY, size, color, true, false); break;
                            case ScatterShape.TriangleFilled: DrawTriangle(_chart.Graphics, pointX, pointY, size, color, true, true); break;
                            case ScatterShape.Plus: DrawPlus(_chart.Graphics, pointX, pointY, size, color, s.SeriesLineWidth, false); break;
                            case ScatterShape.Plus1: DrawPlus(_chart.Graphics, pointX, pointY, size, color, 1, false); break;
                            case ScatterShape.Plus2: DrawPlus(_chart.Graphics, pointX, pointY, size, color, 2, false); break;
                            case ScatterShape.Cross: DrawCross(_chart.Graphics, pointX, pointY, size, color, s.SeriesLineWidth, false); break;
                            case ScatterShape.Cross1: DrawCross(_chart.Graphics, pointX, pointY, size, color, 1, false); break;
                            case ScatterShape.Cross2: DrawCross(_chart.Graphics, pointX, pointY, size, color, 2, false); break;
                            case ScatterShape.NoMark:
                            case ScatterShape.NoMarkNoColor: break;
                            // Shapes not listed above fall back to a filled triangle.
                            default: DrawTriangle(_chart.Graphics, pointX, pointY, size, color, _chart.ShowBorder, true); break;
                        }

                        if (s.ShowXLabel)
                        {
                            //write x value titles
                            var stringSize = _chart.Graphics.MeasureString(point.Label, _chart.ChartAttr.XAxisFont);
                            var drawingX = pointX - stringSize.Width / 2;
                            var drawingY = _chart.ChartArea.CanvasRect.Bottom + 5;
                            // A 40-pixel label at x 100 spans 80 to 120. A following label at x
                            // 130 would start at 110, which is not beyond 120, so that label and
                            // its 4-pixel axis tick are both skipped.
                            if (drawingX > lastLabelDrawingX) //prevent label overlap
                            {
                                using var pen = new Pen(Color.Black);
                                _chart.Graphics.DrawLine(pen, pointX, _chart.ChartArea.CanvasRect.Bottom - 2, pointX, _chart.ChartArea.CanvasRect.Bottom + 2);

                                using var solidBrush = new SolidBrush(Color.Black);
                                _chart.Graphics.DrawString(point.Label, _chart.ChartAttr.XAxisFont, solidBrush, drawingX, drawingY);
                                lastLabelDrawingX = pointX + stringSize.Width / 2;
                            }
                        }
                    }
                    catch
                    {
                    }
                    cIndex++;
                }

            }
        }

        /// <summary>
        /// Square marker in the size × size box centered on (x, y), with independent fill and
        /// 2-pixel outline.
        /// </summary>
        public static void DrawSquare(Graphics g, int x, int y, int size, Color c, bool Border, bool Fill)
        {
            var r = size / 2;
            var rect = new Rectangle(x - r, y - r, size, size);
            if (Fill)
            {
                using var myBrush = new SolidBrush(c);
                g.FillRectangle(myBrush, rect);
            }
            if (Border)
            {
                using var myPen = new Pen(c, 2);
                g.DrawRectangle(myPen, rect);
            }
        }

        /// <summary>
        /// Draws horizontal and vertical strokes of length 2r through the center, using a pen of
        /// the given line width.
        /// </summary>
        public static void DrawPlus(Graphics g, int x, int y, int size, Color c, int SeriesLineWidth, bool Fill)
        {
            var r = size / 2;
            using var myPen = new Pen(c, SeriesLineWidth);
            g.DrawLine(myPen, new Point(x - r, y), new Point(x + r, y));
            g.DrawLine(myPen, new Point(x, y - r), new Point(x, y + r));
        }

        /// <summary>
        /// Draws the two diagonals of the r box with a 2-pixel pen. An odd line width reduces size
        /// by 1 before halving: size 10 with width 1 gives r = 4, and with width 2 gives r = 5.
        /// </summary>
        public static void DrawCross(Graphics g, int x, int y, int size, Color c, int SeriesLineWidth, bool Fill)
        {
            var w = SeriesLineWidth & 1;
            var r = (size - w) / 2;
            using var myPen = new Pen(c, 2);
            g.DrawLine(myPen, new Point(x - r, y + r), new Point(x + r, y - r));
            g.DrawLine(myPen, new Point(x - r, y - r), new Point(x + r, y + r));
        }

        /// <summary>
        /// Upward triangle inside the size × size box centered on (x, y), with its apex at the top
        /// center and its base along the bottom edge.
        /// </summary>
        public static void DrawTriangle(Graphics g, int x, int y, int size, Color c, bool Border, bool Fill)
        {
            var top = y - (size / 2);
            var left = x - (size / 2);
            var right = left + size;
            var bottom = top + size;
            var Triangle = new[] { new Point(x, top), new Point(left, bottom), new Point(right, bottom) };
            if (Fill)
            {
                using var myBrush = new SolidBrush(c);
                g.FillPolygon(myBrush, Triangle);
            }
            if (Border)
            {
                using var myPen = new Pen(c, 2);
                g.DrawPolygon(myPen, Triangle);
            }
        }
    }
}
