/*
 * Draws one data series as vertical bars on the owning chart's Graphics, placing the bars of
 * several bar series side by side within each category slot. Bar width and positions come from the
 * chart's canvas rectangle and attributes, and values are scaled against the value range around a
 * center line. Category labels can be drawn under the canvas.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Peldetix.Device.Driver.Lib.Chart
{
    /// <summary>
    /// Bar class is used to draw bar shape chart.
    /// </summary>
    /// <preliminary/>
    public class Bar
    {
        private readonly Chart _chart;
        public Bar(Chart parent)
        {
            _chart = parent;
        }

        public void DrawSeries(Series s, int iSeriesNo, int iBarSeriesNo)
        {
            // Each slot loses its spacing, and what is left is split among all bars, with integer
            // truncation: canvas 400, 4 slots, spacing 20 and 2 series give (400-80)/8 = 40.
            var iBarWidth = (_chart.ChartArea.CanvasRect.Width - (_chart.ChartAttr.SeriesLargestBarCount * (_chart.ChartAttr.ChartBarSeriesSpacing))) / (_chart.ChartAttr.SeriesLargestBarCount * _chart.ChartAttr.NumberOfBarSeries);
            var rectBar = new Rectangle(0, 0, iBarWidth, 0);
            var k = 0;

            // An unset series color falls back to the palette entry at the series index.
            var sColor = (s.SeriesColor == Color.Empty) ? Chart.Colors[iSeriesNo] : s.SeriesColor;

            using SolidBrush font = new(Color.Black);
            foreach (var perValue in s)
            {
                int iBarHeight;
                if (perValue.Val >= 0)
                {
                    // Positive values rise from the center line, so Y is moved up by the height;
                    // the +1 gives a zero value a one-pixel bar.
                    iBarHeight = (int)(perValue.Val * ((double)_chart.ChartArea.CanvasRect.Height / _chart.ChartAttr.SeriesValueRange) + 1);
                    rectBar.Y = _chart.ChartArea.YCenterPixelLocation - iBarHeight + 1;
                }
                else
                {
                    iBarHeight = (int)(Math.Abs(perValue.Val) * ((double)_chart.ChartArea.CanvasRect.Height / _chart.ChartAttr.SeriesValueRange) + 1);
                    // Negative values start at the center line and extend downward.
                    rectBar.Y = _chart.ChartArea.YCenterPixelLocation;
                }

                // With k=1, series 1, spacing 20, 2 series and width 40, X is Left + 20 + 80 + 40
                // = Left + 140.
                rectBar.X = _chart.ChartArea.CanvasRect.Left + (k * _chart.ChartAttr.ChartBarSeriesSpacing) + (k * _chart.ChartAttr.NumberOfBarSeries * iBarWidth) + (iBarSeriesNo * iBarWidth);
                rectBar.Height = iBarHeight;

                if (_chart.ChartAttr.ChartFilled)
                {
                    using var orangeBrush = new SolidBrush(sColor);
                    _chart.Graphics.FillRectangle(orangeBrush, rectBar);
                }

                // DrawRectangle covers one pixel more than FillRectangle, so the outline uses a
                // height one smaller.
                rectBar.Height--;
                if (_chart.ChartAttr.ChartShowBorder)
                {
                    if (_chart.ChartAttr.ChartFilled)
                    {
                        using var p = new Pen(_chart.ChartAttr.ChartBorderColor);
                        _chart.Graphics.DrawRectangle(p, rectBar);
                    }
                    else
                    {
                        using var p = new Pen(sColor);
                        _chart.Graphics.DrawRectangle(p, rectBar);
                    }
                }
                else
                {
                    // An unfilled bar is outlined in the series color either way, so it stays
                    // visible.
                    if (!_chart.ChartAttr.ChartFilled)
                    {
                        using Pen pen1 = new(sColor);
                        _chart.Graphics.DrawRectangle(pen1, rectBar);
                    }

                }

                if (_chart.ChartAttr.ShowXScale)
                {
                    float iXLeft;
                    SizeF sizef;
                    if (_chart.ChartAttr.NumberOfBarSeries == 1)
                    {
                        sizef = _chart.Graphics.MeasureString(perValue.Label, _chart.ChartAttr.XAxisFont);
                        iXLeft = rectBar.X + (iBarWidth - sizef.Width) / 2;
                    }
                    else
                    {
                        sizef = _chart.Graphics.MeasureString(perValue.Label, _chart.ChartAttr.XAxisFont);
                        // Centers the label under the whole k-th group: the group's right edge
                        // minus half the group width.
                        iXLeft = _chart.ChartArea.CanvasRect.Left + (iBarWidth * _chart.ChartAttr.NumberOfBarSeries) * (k + 1) + (_chart.ChartAttr.ChartBarSeriesSpacing * k) - (_chart.ChartAttr.NumberOfBarSeries * iBarWidth) / 2 - sizef.Width / 2;
                    }

                    // Labels sit 5 pixels below the canvas bottom.
                    _chart.Graphics.DrawString(perValue.Label, _chart.ChartAttr.XAxisFont, font, iXLeft, _chart.ChartArea.CanvasRect.Bottom + 5);
                }

                // k is the category slot index that sets X for the next value.
                k++;
            }
        }
    }
}
