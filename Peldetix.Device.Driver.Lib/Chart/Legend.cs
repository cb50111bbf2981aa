/*
 * Draws a chart legend: a filled, optionally bordered box holding one colored swatch and label for
 * each series whose ShowLegend is set, placed above, below, left or right of the chart canvas.
 * Draw first sizes the box from the position, the font height and the number of legend series. It
 * then walks the series in order, giving each shown series a running index that picks its row, its
 * column and its default color. DrawGraphic paints each swatch and reuses the Scatter marker
 * shapes for scatter series. Height reports the vertical space the legend takes for the current
 * settings. All geometry reads the parent chart's canvas rectangle and Graphics, so the canvas
 * must be laid out before drawing.
 */
using System;
using System.Drawing;

namespace Peldetix.Device.Driver.Lib.Chart
{
    public class Legend
    {
        /// <summary>
        /// Number of legend entries per row in the Top and Bottom layouts, so the number of rows is
        /// the ceiling of count / 4.
        /// </summary>
        private const int LegendsALine = 4;
        private const int MINSHOWLEGEND = 0;
        /// <summary>
        /// Parent chart that supplies the series, the Graphics, the canvas rectangle and the chart
        /// attributes.
        /// </summary>
        private readonly Chart _chart;
        /// <summary>
        /// Last value computed by the Height getter or assigned through its setter.
        /// </summary>
        private int _height;


        /// <summary>
        /// Sets the defaults: 7-point bold Arial, top placement and a white background with a
        /// border. Margin starts at 0, so side legends fall back to MarginDefault of 50 pixels.
        /// </summary>
        public Legend(Chart parent)
        {
            Font = new Font("Arial", 7F, FontStyle.Bold);
            Position = Position.Top;
            Width = 0;
            Margin = 0;
            MarginDefault = 50;
            BackColor = Color.White;
            ShowLegendBorder = true;
            _height = 0;
            _chart = parent;
        }

        public Color BackColor { get; set; }

        public Font Font { get; set; }

        public int Margin { get; set; }

        public int MarginDefault { get; set; }

        public Position Position { get; set; }

        public bool ShowLegendBorder { get; set; }

        public int Width { get; set; }

        /// <summary>
        /// Counts the series with ShowLegend set. It is recounted on every read, and a count of
        /// zero means Draw paints nothing and Height returns 0.
        /// </summary>
        private int SeriesCount
        {
            get
            {
                var seriesCount = 0;
                foreach (var serie in _chart.Series)
                {
                    if (serie.ShowLegend)
                        seriesCount++;
                }
                return seriesCount;
            }
        }

        /// <summary>
        /// Paints nothing unless legends are enabled in ChartAttr and at least one series is shown,
        /// which also guarantees that Series[0] exists for the pie checks below.
        /// </summary>
        public void Draw()
        {
            if (_chart.ChartAttr.ShowLegend && SeriesCount > 0)
            {
                var gNumSeries = SeriesCount;
                Rectangle gLegendLocation;

                // With a font height of 12, integer truncation gives halfFontHeight 6, swatch
                // width col 6, swatch height colTextWith 9 and a label gap tolerance of 2.
                var fontHeight = _chart.ChartAttr.FontHeight(_chart.Graphics, Font);
                var halfFontHeight = fontHeight / 2;
                var cIndex = 0;
                var col = (int)(fontHeight * 0.5);
                var colTextWith = (int)(fontHeight * 0.75);
                var tolerance = (int)(fontHeight * 0.2);

                if (Position == Position.Top)
                {
                    // Five series give 5 / 4 = 1.25 lines, which rounds up to 2, so the box is 2 ×
                    // fontHeight + 1 high. The double cast keeps the fraction for Math.Ceiling.
                    // When the first series is a pie, the box is one pixel narrower.
                    var intLegendLines = gNumSeries / (double)LegendsALine;
                    gLegendLocation = new Rectangle(
                        _chart.ChartArea.CanvasRect.Left,
                        0,
                        _chart.Series[0].ChartType == ChartType.Pie ? _chart.ChartArea.CanvasRect.Width - 1 : _chart.ChartArea.CanvasRect.Width,
                        ((int)(Math.Ceiling(intLegendLines) * fontHeight)) + 1);
                }
                else if (Position == Position.Left)
                {
                    // Side boxes are one font height per entry plus one pixel high, and as wide as
                    // Margin, or MarginDefault when Margin is 0. When the first series is a pie,
                    // the box starts half a font height lower.
                    gLegendLocation = new Rectangle(
                        0,
                        _chart.Series[0].ChartType == ChartType.Pie ? _chart.ChartArea.CanvasRect.Top + halfFontHeight : _chart.ChartArea.CanvasRect.Top,
                        Margin == 0 ? MarginDefault : Margin,
                        (gNumSeries * fontHeight) + 1);
                }
                else if (Position == Position.Right)
                {
                    // The right-hand box begins half a font height past the canvas's right edge.
                    gLegendLocation = new Rectangle(
                        _chart.ChartArea.CanvasRect.X + _chart.ChartArea.CanvasRect.Width + halfFontHeight,
                        _chart.Series[0].ChartType == ChartType.Pie ? _chart.ChartArea.CanvasRect.Top + halfFontHeight : _chart.ChartArea.CanvasRect.Top,
                        Margin == 0 ? MarginDefault : Margin,
                        (gNumSeries * fontHeight) + 1);
                }
                else
                {
                    // Any position other than Top, Left or Right is laid out as Bottom. The box
                    // starts half a font height below the canvas, plus one more font height when x
                    // scale labels are shown, so the legend sits under them.
                    var yTop = _chart.ChartArea.CanvasRect.Bottom + fontHeight / 2;
                    var intLegendLines = gNumSeries / (double)LegendsALine;
                    if (_chart.ChartAttr.ShowXScale)
                        yTop += fontHeight;
                    gLegendLocation = new Rectangle(
                        _chart.ChartArea.CanvasRect.X,
                        yTop,
                        _chart.Series[0].ChartType == ChartType.Pie ? _chart.ChartArea.CanvasRect.Width - 1 : _chart.ChartArea.CanvasRect.Width,
                        ((int)(Math.Ceiling(intLegendLines) * fontHeight)) + 1);
                }

                // cPen outlines each swatch when ChartShowBorder is set, while the legend frame
                // itself uses the chart's BorderColor.
                using var cPen = new Pen(_chart.ChartAttr.ChartBorderColor);
                using (var solidBrush = new SolidBrush(Color.Black))
                using (var solidBrush2 = new SolidBrush(BackColor))
                {
                    // The background is filled before the frame and the entries so that they paint
                    // on top of it.
                    _chart.Graphics.FillRectangle(solidBrush2, gLegendLocation);
                    if (ShowLegendBorder)
                    {
                        using var cPen2 = new Pen(_chart.BorderColor);
                        _chart.Graphics.DrawRectangle(cPen2, gLegendLocation);
                    }

                    foreach (var s in _chart.Series)
                    {
                        if (s.ShowLegend)
                        {
                            // A series without its own color takes the palette entry at legend
                            // index cIndex. That index counts only legend-shown series, so the
                            // palette slot can differ from the series' position in the collection.
                            var color = s.SeriesColor == Color.Empty ? Chart.Colors[cIndex] : s.SeriesColor;

                            if (Position == Position.Top)
                            {
                                // The column is cIndex modulo 4, because the inner division is
                                // integer, and each column is a quarter of the canvas width wide.
                                // The row is cIndex / 4. With a 400-pixel canvas, cIndex 5 gives
                                // row 1 and column 1, so left = 100 + canvas X + 2 and top =
                                // fontHeight + 1.
                                var cMarkLeft = (int)((_chart.ChartArea.CanvasRect.Width / LegendsALine) * (cIndex - (Math.Floor((double)(cIndex / LegendsALine)) * LegendsALine))) + _chart.ChartArea.CanvasRect.X + 2;
                                var cMarkTop = (int)(Math.Floor((double)(cIndex / LegendsALine)) * fontHeight) + 1;
                                // The swatch is centered vertically in its text line by
                                // (fontHeight - colTextWith) / 2, and the label starts col +
                                // tolerance pixels to the right of the swatch's left edge.
                                DrawGraphic(s, color, cMarkLeft, cMarkTop + ((fontHeight - colTextWith) / 2), col, colTextWith);
                                if (_chart.ChartAttr.ChartShowBorder)
                                {
                                    _chart.Graphics.DrawRectangle(cPen, cMarkLeft, cMarkTop + ((fontHeight - colTextWith) / 2), col, colTextWith);
                                }
                                _chart.Graphics.DrawString(s.SeriesLabel, Font, solidBrush, cMarkLeft + col + tolerance, cMarkTop);
                            }
                            else if (Position == Position.Bottom)
                            {
                                var cMarkLeft = (int)((_chart.ChartArea.CanvasRect.Width / LegendsALine) * (cIndex - (Math.Floor((double)(cIndex / LegendsALine)) * LegendsALine))) + _chart.ChartArea.CanvasRect.X + 2;
                                // Uses the same grid as Top, shifted below the canvas by the same
                                // half font height and optional x scale line that the Bottom box
                                // uses.
                                var cMarkTop = _chart.ChartArea.CanvasRect.Bottom + (int)(Math.Floor((double)(cIndex / LegendsALine)) * fontHeight) + fontHeight / 2 + 1;
                                if (_chart.ChartAttr.ShowXScale)
                                    cMarkTop += fontHeight;
                                DrawGraphic(s, color, cMarkLeft, cMarkTop + ((fontHeight - colTextWith) / 2), col, colTextWith);
                                if (_chart.ChartAttr.ChartShowBorder)
                                {
                                    _chart.Graphics.DrawRectangle(cPen, cMarkLeft, cMarkTop + ((fontHeight - colTextWith) / 2), col, colTextWith);
                                }
                                _chart.Graphics.DrawString(s.SeriesLabel, Font, solidBrush, cMarkLeft + col + tolerance, cMarkTop);
                            }
                            else if (Position == Position.Left)
                            {
                                // Entries stack one font height apart. The top is moved up by the
                                // centering offset and down by half the y axis font height plus 3,
                                // measured from 0 rather than from the box's Y. The label goes at
                                // x = col + tolerance + 2.
                                var cMarkTop = (cIndex * fontHeight) - ((fontHeight - colTextWith) / 2) + _chart.ChartAttr.FontHeight(_chart.Graphics, _chart.ChartAttr.YAxisFont) / 2 + 3;
                                _chart.Graphics.DrawString(s.SeriesLabel, Font, solidBrush, col + tolerance + 2, cMarkTop);
                                DrawGraphic(s, color, 2, cMarkTop, col, colTextWith);
                                if (_chart.ChartAttr.ChartShowBorder)
                                {
                                    _chart.Graphics.DrawRectangle(cPen, 2, cMarkTop, col, colTextWith);
                                }

                            }
                            else if (Position == Position.Right)
                            {
                                var cMarkTop = (cIndex * fontHeight) - ((fontHeight - colTextWith) / 2) + _chart.ChartAttr.FontHeight(_chart.Graphics, _chart.ChartAttr.YAxisFont) / 2 + 3;
                                // Swatches start 2 pixels inside the right-hand box, and the label
                                // is placed halfFontHeight + tolerance past the swatch's left
                                // edge.
                                var cMarkLeft = _chart.ChartArea.CanvasRect.X + _chart.ChartArea.CanvasRect.Width + halfFontHeight + 2;

                                _chart.Graphics.DrawString(s.SeriesLabel, Font, solidBrush, cMarkLeft + halfFontHeight + tolerance, cMarkTop);
                                DrawGraphic(s, color, cMarkLeft, cMarkTop, col, colTextWith);
                                if (_chart.ChartAttr.ChartShowBorder)
                                {
                                    _chart.Graphics.DrawRectangle(cPen, cMarkLeft, cMarkTop, col, colTextWith);
                                }
                            }
                            // Advances only for drawn entries, which keeps the rows, columns and
                            // palette colors contiguous.
                            cIndex++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paints one legend swatch in the cell given by x, y, width and height. A scatter series
        /// gets its marker shape centered in the cell, with size equal to the cell height and the
        /// same border and fill flags Scatter uses when plotting points. NoMarkNoColor leaves the
        /// cell empty. Unlisted shapes, and every non-scatter chart type, get a filled rectangle.
        /// </summary>
        public void DrawGraphic(Series serie, Color color, int x, int y, int width, int height)
        {
            if (serie.ChartType == ChartType.Scatter)
            {
                var middle = new Point(x + width / 2, y + height / 2);
                var shapeSize = height;
                switch (serie.SeriesScatterShape)
                {
                    case ScatterShape.Diamond:
                        Scatter.DrawDiamond(_chart.Graphics, middle.X, middle.Y, shapeSize, color, true, false);
                        break;
                    case ScatterShape.DiamondFilled:
                        Scatter.DrawDiamond(_chart.Graphics, middle.X, middle.Y, shapeSize, color, true, true);
                        break;
                    case ScatterShape.Square:
                        Scatter.DrawSquare(_chart.Graphics, middle.X, middle.Y, shapeSize, color, _chart.ShowBorder, false);
                        break;
                    case ScatterShape.SquareFilled:
                        Scatter.DrawSquare(_chart.Graphics, middle.X, middle.Y, shapeSize, color, _chart.ShowBorder, true);
                        break;
                    case ScatterShape.Circle:
                        Scatter.DrawCircle(_chart.Graphics, middle.X, middle.Y, shapeSize, color, true, false);
                        break;
                    case ScatterShape.CircleFilled:
                        Scatter.DrawCircle(_chart.Graphics, middle.X, middle.Y, shapeSize, color, _chart.ShowBorder, true);
                        break;
                    case ScatterShape.Triangle:
                        Scatter.DrawTriangle(_chart.Graphics, middle.X, middle.Y, shapeSize, color, true, false);
                        break;
                    case ScatterShape.TriangleFilled:
                        Scatter.DrawTriangle(_chart.Graphics, middle.X, middle.Y, shapeSize, color, true, true);
                        break;
                    case ScatterShape.NoMarkNoColor:
                        break;
                    case ScatterShape.Plus:
                        Scatter.DrawPlus(_chart.Graphics, middle.X, middle.Y, shapeSize, color, serie.SeriesLineWidth, false);
                        break;
                    case ScatterShape.Plus1:
                        Scatter.DrawPlus(_chart.Graphics, middle.X, middle.Y, shapeSize, color, 1, false);
                        break;
                    case ScatterShape.Plus2:
                        Scatter.DrawPlus(_chart.Graphics, middle.X, middle.Y, shapeSize, color, 2, false);
                        break;
                    case ScatterShape.Cross:
                        Scatter.DrawCross(_chart.Graphics, middle.X, middle.Y, shapeSize, color, serie.SeriesLineWidth, false);
                        break;
                    case ScatterShape.Cross1:
                        Scatter.DrawCross(_chart.Graphics, middle.X, middle.Y, shapeSize, color, 1, false);
                        break;
                    case ScatterShape.Cross2:
                        Scatter.DrawCross(_chart.Graphics, middle.X, middle.Y, shapeSize, color, 2, false);
                        break;
                    default:
                        using (var brush = new SolidBrush(color))
                            _chart.Graphics.FillRectangle(brush, x, y, width, height);
                        break;
                }
            }
            else
            {
                using var brush = new SolidBrush(color);
                _chart.Graphics.FillRectangle(brush, x, y, width, height);
            }
        }

        /// <summary>
        /// Recomputes the height on every read and stores it in _height. It returns 0 when legends
        /// are off or no series is shown, and rows × fontHeight for Top and Bottom, without the
        /// extra pixel Draw adds. It returns a single font height for Left and Right. For any other
        /// Position it returns the previously stored value. A value set through the setter lasts
        /// only until the next read recomputes it.
        /// </summary>
        public int Height
        {
            get
            {
                if (!_chart.ChartAttr.ShowLegend || SeriesCount <= 0)
                {
                    _height = 0;
                    return _height;
                }
                switch (Position)
                {
                    case Position.Top:
                    case Position.Bottom:
                        _height = (int)(Math.Ceiling(SeriesCount / (double)LegendsALine) * _chart.ChartAttr.FontHeight(_chart.Graphics, Font));
                        break;
                    case Position.Left:
                    case Position.Right:
                        _height = _chart.ChartAttr.FontHeight(_chart.Graphics, Font);
                        break;
                }
                return _height;
            }
            set
            {
                _height = value;
            }
        }
    }
}
