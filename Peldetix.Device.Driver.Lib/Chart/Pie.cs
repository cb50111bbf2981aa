/*
 * Draws every pie-type series of the chart as one slice of a single pie centered in the canvas.
 * Each slice is sized by its series' first value relative to the sum of all pie series' first
 * values. Slices are laid out one after another from angle 0, turning clockwise on screen. Each
 * slice is filled as a polygon that approximates its arc, with an optional black outline.
 */
using System;
using System.Drawing;

namespace Peldetix.Device.Driver.Lib.Chart
{
    public class Pie
    {
        private readonly Chart _chart;

        public Pie(Chart parent)
        {
            _chart = parent;
        }

        /// <summary>
        /// Builds a polygon of intPieResolution points: the center (x, y), followed by arc points
        /// from startAngle to the angle passed as sweepAngle, which callers use as the end angle,
        /// in degrees. With a resolution of 10, the step is (end - start) / 8, giving 9 arc points
        /// that include both ends. width and height are diameters and are halved with integer
        /// division.
        /// </summary>
        private void DrawSegment(Color color, int x, int y, int width, int height, double startAngle, double sweepAngle, int intPieResolution, bool border)
        {
            var lngXPos = new double[intPieResolution];
            var lngYPos = new double[intPieResolution];
            var intIncAngle = (sweepAngle - startAngle) / (intPieResolution - 2);

            var curAngle = startAngle;
            for (var cIndex = 0; cIndex <= intPieResolution - 2; cIndex++)
            {
                // 0.017453292519943295 is π/180 and converts degrees to radians. Because screen y
                // grows downward, increasing angles run clockwise.
                lngXPos[cIndex] = x + (Math.Cos(curAngle * 0.017453292519943295) * (width / 2));
                lngYPos[cIndex] = y + (Math.Sin(curAngle * 0.017453292519943295) * (height / 2));
                curAngle += intIncAngle;
            }
            lngXPos[intPieResolution - 1] = x + (Math.Cos(sweepAngle * 0.017453292519943295) * (width / 2));
            lngYPos[intPieResolution - 1] = y + (Math.Sin(sweepAngle * 0.017453292519943295) * (height / 2));

            var pointArray = new Point[intPieResolution];

            pointArray[0] = new Point(x, y);
            for (var cIndex = 1; cIndex <= intPieResolution - 1; cIndex++)
            {
                pointArray[cIndex] = new Point((int)lngXPos[cIndex - 1], (int)lngYPos[cIndex - 1]);
            }

            using var solidBrush = new SolidBrush(color);
            _chart.Graphics.FillPolygon(solidBrush, pointArray);
            if (border)
            {
                using var pen = new Pen(Color.Black);
                _chart.Graphics.DrawPolygon(pen, pointArray);
            }
        }

        public void DrawSeries()
        {
            var xCenter = _chart.ChartArea.CanvasRect.X + (_chart.ChartArea.CanvasRect.Width / 2);
            var yCenter = _chart.ChartArea.CanvasRect.Y + (_chart.ChartArea.CanvasRect.Height / 2);
            var height = _chart.ChartArea.CanvasRect.Height;
            var width = _chart.ChartArea.CanvasRect.Width;

            // adjusts wheel height or width to make sure it doesn't
            // bleed out of the canvas rectangle
            if (_chart.ChartArea.CanvasRect.Height > _chart.ChartArea.CanvasRect.Width)
                height = _chart.ChartArea.CanvasRect.Width;
            else
                width = _chart.ChartArea.CanvasRect.Height;
            var currentPieSegmentStartAngle = 0.0;
            // Sum of the first value of each pie series, against which every slice's share is
            // computed.
            var serieValsSum = 0.0;
            foreach (var serie in _chart.Series)
            {
                if (serie.ChartType == ChartType.Pie)
                    serieValsSum += serie[0].Val;
            }

            var cIndex = 0;
            var cIndex2 = 0;

            foreach (var serie in _chart.Series)
            {
                if (serie.ChartType == ChartType.Pie)
                {
                    // Only series without their own color use up a palette entry, so palette
                    // colors are handed to uncolored slices in order.
                    var color = serie.SeriesColor == Color.Empty ? Chart.Colors[cIndex2++] : serie.SeriesColor;

                    var currentPieSegmentValuePercent = serie[0].Val / serieValsSum * 100;
                    // Multiplying the percentage by 3.6 converts it to degrees. A series worth 25
                    // out of a total of 100 spans 90 degrees, starting where the previous slice
                    // ended.
                    var currentPieSegmentEndAngle = currentPieSegmentStartAngle + (currentPieSegmentValuePercent * 3.6);
                    DrawSegment(color, 
                        xCenter, 
                        yCenter, 
                        width, 
                        height, 
                        currentPieSegmentStartAngle, 
                        currentPieSegmentEndAngle, 
                        _chart.ChartAttr.ChartPieSegmentResolution,
                        _chart.ChartAttr.ChartShowBorder);
                    currentPieSegmentStartAngle = currentPieSegmentEndAngle;
                    cIndex++;
                }
            }
        }
    }
}
