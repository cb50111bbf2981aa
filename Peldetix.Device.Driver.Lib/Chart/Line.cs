/*
 * Plots one series as a line chart, or as a filled area when ChartFilled is set. Points are spaced
 * evenly across the canvas width, and values are scaled by canvas height over
 * ChartAttr.SeriesValueRange, measured upward from the chart's YCenterPixelLocation. Y positions
 * are clamped to the canvas. When ShowXScale is set, each point's Label is written centered under
 * it below the canvas. A series with fewer than two points draws nothing.
 */
using System.Drawing;

namespace Peldetix.Device.Driver.Lib.Chart
{
    public class Line
    {
        private readonly Chart _chart;

        public Line(Chart parent)
        {
            _chart = parent;
        }

        /// <summary>
        /// Clamps a y pixel into the area's Top to Bottom range, so out-of-range values are drawn
        /// on the canvas edge instead of outside it.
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
        /// seriesIndex picks the palette color when the series has no SeriesColor of its own.
        /// </summary>
        public void DrawSeries(Series s, int seriesIndex)
        {
            SizeF stringSize;
            double yAxelPixelsPerUnit;
            if (s.Count > 1)
            {
                // A 200-pixel canvas with a value range of 100 gives 2 pixels per unit, so a value
                // of 30 sits 60 pixels above the center line.
                yAxelPixelsPerUnit = _chart.ChartArea.CanvasRect.Height / (double)_chart.ChartAttr.SeriesValueRange;
            }
            else
            {
                return;
            }

            using (var solidBrush2 = new SolidBrush(Color.Black))
            {
                if (_chart.ChartAttr.ChartFilled)
                {
                    var pointsIndex = 0;
                    // Two extra slots close the area. After the data points, the outline runs to
                    // the right end and then back to the left end of the center line, so the fill
                    // spans between the curve and that baseline.
                    var pointArray = new Point[s.Count + 2];
                    if (s.Count >= 2)
                    {
                        foreach (var point in s)
                        {
                            // Points are spread from Left to Left + Width in integer arithmetic.
                            // With a width of 300 and 4 points, the x offsets are 0, 100, 200 and
                            // 300, so the last point lands exactly on the right edge.
                            var pointX = _chart.ChartArea.CanvasRect.Left + (int)(pointsIndex * _chart.ChartArea.CanvasRect.Width / (s.Count - 1));
                            var pointY = _chart.ChartArea.YCenterPixelLocation - (int)(point.Val * yAxelPixelsPerUnit);
                            pointY = CheckChartBoundaries(pointY, _chart.ChartArea.CanvasRect);
                            pointArray[pointsIndex] = new Point(pointX, pointY);

                            if (_chart.ChartAttr.ShowXScale)
                            {
                                //write x value titles
                                stringSize = _chart.Graphics.MeasureString(point.Label, _chart.ChartAttr.XAxisFont);
                                _chart.Graphics.DrawString(point.Label, _chart.ChartAttr.XAxisFont, solidBrush2, pointX - stringSize.Width / 2, _chart.ChartArea.CanvasRect.Bottom + 5);
                            }

                            pointsIndex++;
                        }
                        pointArray[pointsIndex++] = new Point(_chart.ChartArea.CanvasRect.Right, _chart.ChartArea.YCenterPixelLocation);
                        pointArray[pointsIndex++] = new Point(_chart.ChartArea.CanvasRect.Left, _chart.ChartArea.YCenterPixelLocation);

                        if (s.SeriesColor == Color.Empty)
                        {
                            using var solidBrush = new SolidBrush(Chart.Colors[seriesIndex]);
                            _chart.Graphics.FillPolygon(solidBrush, pointArray);
                        }
                        else
                        {
                            using var solidBrush = new SolidBrush(s.SeriesColor);
                            _chart.Graphics.FillPolygon(solidBrush, pointArray);
                        }

                        if (_chart.ChartAttr.ChartShowBorder)
                        {
                            using var pen = new Pen(Color.Black);

                            _chart.Graphics.DrawPolygon(pen, pointArray);
                        }
                    }
                }
                else
                {
                    if (s.Count >= 2)
                    {
                        var positionIndex = 0;
                        // The first segment starts at the left end of the center line, so the line
                        // runs from that baseline to the first value; later segments join
                        // consecutive points.
                        var xPosition1 = _chart.ChartArea.CanvasRect.Left;
                        var yPosition1 = _chart.ChartArea.YCenterPixelLocation;

                        using Pen p = s.SeriesColor == Color.Empty ? new Pen(Chart.Colors[seriesIndex]) : new Pen(s.SeriesColor);
                        foreach (var point in s)
                        {
                            var xPosition = _chart.ChartArea.CanvasRect.Left + (int)(positionIndex * _chart.ChartArea.CanvasRect.Width / (s.Count - 1));
                            var yPosition = _chart.ChartArea.YCenterPixelLocation - (int)(point.Val * yAxelPixelsPerUnit);
                            yPosition = CheckChartBoundaries(yPosition, _chart.ChartArea.CanvasRect);
                            _chart.Graphics.DrawLine(p, xPosition1, yPosition1, xPosition, yPosition);
                            xPosition1 = xPosition;
                            yPosition1 = yPosition;

                            if (_chart.ChartAttr.ShowXScale)
                            {
                                //write x value titles
                                stringSize = _chart.Graphics.MeasureString(point.Label, _chart.ChartAttr.XAxisFont);
                                _chart.Graphics.DrawString(point.Label, _chart.ChartAttr.XAxisFont, solidBrush2, xPosition - stringSize.Width / 2, _chart.ChartArea.CanvasRect.Bottom + 5);
                            }
                            positionIndex++;
                        }
                        
                    }
                }
            }
        }
    }
}
