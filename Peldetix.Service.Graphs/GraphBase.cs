/*
 * Turns a GraphData description into OxyPlot PlotModel objects, either a general line and scatter
 * chart or a fixed three-group bar chart. CreateStandardGraph builds an X axis (category or
 * linear), a left Y axis and an optional right Y axis. For the linear axes it asks OptimalRange
 * for rounded bounds and a step, then passes that range to RangeFormatterFactory so tick labels
 * match the chosen step. Each data serie and each limit serie becomes a LineSeries, and a legend
 * is placed outside on the right. The bar chart checks exact series and point counts, lays bars
 * into category slots and adds embedded images and separator lines.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Peldetix.Common.Reflection;
using Peldetix.Service.Graphs.Formatting;

namespace Peldetix.Service.Graphs;

public class GraphBase
{
    /// <summary>
    /// Axis keys tie series to axes: a series names an axis by its Key, so these strings must match
    /// between the axes and the series' XAxisKey and YAxisKey.
    /// </summary>
    protected const string KeyXAxis = "X";
    protected const string KeyYAxis = "Y-Left";
    protected const string KeyYAxis2 = "Y-Right";

    /// <summary>
    /// Parsed once from the string palette and shared by every model as PlotModel.DefaultColors.
    /// </summary>
    private static readonly IList<OxyColor> DefaultColors = GraphColors.DefaultPalette
        .Select(OxyColor.Parse).ToArray();

    /// <summary>
    /// Writes the computed minimum, maximum and major step onto the axis and returns the same
    /// range, so the caller can build a label formatter from the bounds and step actually applied.
    /// </summary>
    private static OptimalRange SetAxisOptimalRange(Axis linearAxis, GraphAxisRange axisRange, int intervalCount)
    {
        var optRange = OptimalRange.GetOptimalRange(axisRange, intervalCount);
        linearAxis.Minimum = optRange.Minimum;
        linearAxis.Maximum = optRange.Maximum;
        linearAxis.MajorStep = optRange.Step;
        return optRange;
    }

    public static PlotModel CreateStandardGraph(GraphData data)
    {
        var model = new PlotModel
        {
            Title = data.Title,
            IsLegendVisible = true,
            DefaultFont = "DejaVu Sans",
            DefaultColors = DefaultColors,
            Background = OxyColors.White
        };

        // X Axis
        Axis xAxis;

        // Category values are drawn on a category axis, where each label index is one position along
        // the axis.
        if (data.XAxis.ValueType == AxisValueType.Category)
        {
            var xFormatter = RangeFormatterFactory.CreateRangeFormatter(data.XAxis, true);
            // MajorStep keeps about twelve labels at most: 30 category values give ceil(30 / 12.0)
            // = 3, so every third label is drawn.
            xAxis = new CategoryAxis
            {
                Minimum = data.XAxis.Range.Minimum,
                Maximum = data.XAxis.Range.Maximum,
                MajorStep = Math.Ceiling(data.XAxis.Values.Count / 12.0),
                IsTickCentered = true,
                LabelFormatter = index => xFormatter.Format(index) // This needs to be set at creation or before Plot gets updated
            };
        }
        else
        {
            var xLinearAxis = new LinearAxis();
            // Time axes in seconds aim for 6 intervals and other numeric axes for 10; the
            // resulting range also drives the label formatter on the next line.
            var optRange = SetAxisOptimalRange(xLinearAxis, data.XAxis.Range, data.XAxis.ValueType == AxisValueType.TimeInSeconds ? 6 : 10);
            var xFormatter = RangeFormatterFactory.CreateRangeFormatter(data.XAxis, optRange, true);

            xLinearAxis.LabelFormatter = value => xFormatter.Format(value); // This needs to be set at creation or before Plot gets updated

            xAxis = xLinearAxis;
        }

        // Key, position and title are set after the branch because both axis kinds share them.
        xAxis.Key = KeyXAxis;
        xAxis.Position = AxisPosition.Bottom;
        xAxis.Title = data.XAxis.Label;

        // Y Left Axis
        var yLeftAxis = new LinearAxis
        {
            Key = KeyYAxis,
            Position = AxisPosition.Left,
            Title = data.YAxis.Label,
            MajorGridlineStyle = LineStyle.Automatic
        };

        // The left Y axis always aims for 6 intervals.
        var optYLeftRange = SetAxisOptimalRange(yLeftAxis, data.YAxis.Range, 6);
        var yFormatter = RangeFormatterFactory.CreateRangeFormatter(data.YAxis, optYLeftRange, false);

        yLeftAxis.LabelFormatter = value => yFormatter.Format(value); // This needs to be set at creation or before Plot gets updated

        model.Axes.Add(xAxis);
        model.Axes.Add(yLeftAxis);

        // Y Right Axis
        if (data.YAxis2 != null)
        {
            // The right axis is only created when YAxis2 is present and draws no gridlines,
            // leaving the left axis's gridlines as the only grid.
            var yRightAxis = new LinearAxis
            {
                Key = KeyYAxis2,
                Position = AxisPosition.Right,
                Title = data.YAxis2.Label,
                MajorGridlineStyle = LineStyle.None
            };

            var optYRightRange = SetAxisOptimalRange(yRightAxis, data.YAxis2.Range, 6);
            var yFormatter2 = RangeFormatterFactory.CreateRangeFormatter(data.YAxis, optYRightRange, false);

            yRightAxis.LabelFormatter = value => yFormatter2.Format(value); // This needs to be set at creation or before Plot gets updated

            model.Axes.Add(yRightAxis);
        }

        // Series
        foreach (var serie in data.Series)
        {
            // An empty label becomes a null Title, which OxyPlot leaves out of the legend. A serie
            // goes to the right axis only when it asks for it and YAxis2 exists; otherwise it
            // stays on the left axis.
            var lineSerie = new LineSeries {
                Title = string.IsNullOrEmpty(serie.Label) ? null : serie.Label,
                Color = OxyColor.Parse(serie.Color),
                LineStyle = LineStyle.Solid,
                MarkerResolution = 3,
                MarkerType = GetMarkerType(serie),
                YAxisKey = data.YAxis2 != null && serie.UseYAxis2 ? KeyYAxis2 : KeyYAxis
            };

            // For line series, the broken-line settings draw a thin dotted segment across gaps
            // made by undefined points. Scatter series drop the connecting line and show markers
            // only, and any other type keeps the solid line.
            if (serie.Type == SerieType.Line) {
                lineSerie.BrokenLineThickness = 1;
                lineSerie.BrokenLineStyle = LineStyle.Dot;
                lineSerie.BrokenLineColor = OxyColors.Automatic;
            }
            else if (serie.Type == SerieType.Scatter) {
                lineSerie.LineStyle = LineStyle.None;
            }

            // Points without a Y value become DataPoint.Undefined, which breaks the line at that
            // spot instead of dropping the point.
            lineSerie.Points.AddRange(
                serie.Points.Select(point => point.HasYValue ? new DataPoint(point.X, (double) point.Y.Value) : DataPoint.Undefined)
            );

            model.Series.Add(lineSerie);
        }

        // Limits
        foreach (var limits in data.Limits)
        {
            // Limit lines are dotted and set no YAxisKey, so OxyPlot draws them on its default
            // vertical axis. They always keep their label as Title, even when it is empty.
            var lineSerie = new LineSeries
            {
                Title = limits.Label,
                Color = OxyColor.Parse(limits.Color),
                LineStyle = LineStyle.Dot,
                MarkerResolution = 3,
                MarkerType = GetMarkerType(limits)
            };

            lineSerie.Points.AddRange(
                limits.Points.Select(point => point.HasYValue ? new DataPoint(point.X, (double) point.Y.Value) : DataPoint.Undefined)
            );

            model.Series.Add(lineSerie);
        }

        // Legend
        var legend = new Legend
        {
            LegendPlacement = LegendPlacement.Outside,
            LegendPosition = LegendPosition.RightTop,
            LegendBackground = OxyColor.FromAColor(255, OxyColors.White),
            LegendBorder = OxyColors.Black,
            AllowUseFullExtent = false,
            LegendMaxWidth = 200
        };

        model.Legends.Add(legend);
        return model;
    }

    private static MarkerType GetMarkerType(GraphSerie dataSerie)
    {
        // Non-line series always get their chosen marker. Line series get it only with at most 100
        // points that have a Y value: a line with 150 such points is drawn with no markers.
        var useMarker = dataSerie.Type != SerieType.Line || dataSerie.Points.Count(point => point.HasYValue) <= 100;
        return useMarker ? GetMarkerType(dataSerie.Marker) : MarkerType.None;
    }

    private static MarkerType GetMarkerType(SerieMarker marker)
    {
        // Any marker value not listed falls back to Diamond.
        return marker switch
        {
            SerieMarker.None => MarkerType.None,
            SerieMarker.Circle => MarkerType.Circle,
            SerieMarker.Square => MarkerType.Square,
            SerieMarker.Triangle => MarkerType.Triangle,
            _ => MarkerType.Diamond
        };
    }

    /// <summary>
    /// Builds the bar chart from exactly three series and three limits with two points each. Serie
    /// i fills categories 3i and 3i+1, so the bars sit at 0–1, 3–4 and 6–7, with separator lines at
    /// 2 and 5. The X axis range is widened by one slot on each side. The Y axis uses a fixed 0.1
    /// step and stops at 85% of the plot height, which leaves room above for the image annotations.
    /// </summary>
    public static PlotModel CreateMagneticBalanceBarGraph(GraphData data)
    {
        var model = new PlotModel
        {
            Title = data.Title,
            IsLegendVisible = true,
            DefaultFont = "DejaVu Sans",
            DefaultColors = DefaultColors,
            Background = OxyColors.White
        };

        // X Axis
        var xAxis = new CategoryAxis
        {
            Key = KeyXAxis,
            Position = AxisPosition.Bottom,
            Title = data.XAxis.Label,
            ItemsSource = data.XAxis.Values,
            Minimum = data.XAxis.Range.Minimum - 1f,
            Maximum = data.XAxis.Range.Maximum + 1f,
            TickStyle = TickStyle.None,
            GapWidth = 0.1
        };

        // Y Axis
        var yAxis = new LinearAxis
        {
            Key = KeyYAxis,
            Position = AxisPosition.Left,
            Title = data.YAxis.Label,
            Minimum = data.YAxis.Range.Minimum,
            Maximum = data.YAxis.Range.Maximum,
            MajorStep = 0.1,
            MinorStep = 0.05,
            MajorGridlineStyle = LineStyle.Automatic,
            EndPosition = 0.85
        };

        // The formatter is built from the bounds and step already set on the axis, because this
        // chart does not use OptimalRange, and "%" is appended to each label.
        var yFormatter = RangeFormatterFactory.CreateRangeFormatter(data.YAxis, yAxis.Minimum, yAxis.Maximum, yAxis.MajorStep, false);
        yAxis.LabelFormatter = value => yFormatter.Format(value) + "%"; // This needs to be set at creation or before Plot gets updated

        model.Axes.Add(xAxis);
        model.Axes.Add(yAxis);

        // Series
        if (data.Series.Count != 3 || data.Series.Any(x => x.Points.Count != 2))
        {
            // Both checks run before any series is added, so bad input throws InvalidDataException
            // and produces no partial model.
            throw new InvalidDataException("Invalid number of series or points.");
        }

        if (data.Limits.Count != 3 || data.Limits.Any(x => x.Points.Count != 2))
        {
            throw new InvalidDataException("Invalid number of limits series or points.");
        }

        for (var index = 0; index < data.Series.Count; index++)
        {
            var serie = data.Series[index];
            // Prefixing "#C0" turns a six-digit "#RRGGBB" color into eight-digit ARGB with alpha
            // 0xC0, so bars are drawn partly transparent. A color written without "#" is passed on
            // unchanged.
            var color = OxyColor.Parse(serie.Color.Replace("#", "#C0"));
            var startX = index * 3;
            var items = new List<FormattedBarItem>();
            // Point j of serie i becomes a bar at category 3i + j. A missing Y becomes NaN instead
            // of throwing.
            items.AddRange(serie.Points.Select((point, j) => new FormattedBarItem(point.Y ?? double.NaN, startX + j, data.YAxis.ValueFormatter)));

            // The keys are crossed on purpose: BarSeries takes its category axis from YAxisKey, so
            // the bottom category axis is passed there and the left value axis as XAxisKey, which
            // draws vertical bars.
            var barSerie = new BarSeries
            {
                XAxisKey = KeyYAxis,
                YAxisKey = KeyXAxis,
                FillColor = color,
                ItemsSource = items,
                LabelPlacement = LabelPlacement.Outside,
                LabelFormatString = "{FormattedLabel}"
            };

            model.Series.Add(barSerie);

            // Limits Series
            var limits = data.Limits[index];

            var lineSerie = new LineSeries
            {
                Color = OxyColor.Parse(limits.Color),
                LineStyle = LineStyle.Dash
            };

            // The limit line is stretched one slot past each of its points. For serie 1 with limit
            // X values 0 and 1, it runs from 3 + 0 − 1 = 2 to 3 + 1 + 1 = 5, meeting both
            // separators. Both limit points must have a Y value, or .Value throws.
            lineSerie.Points.Add(new DataPoint(startX + limits.Points[0].X - 1, limits.Points[0].Y.Value));
            lineSerie.Points.Add(new DataPoint(startX + limits.Points[1].X + 1, limits.Points[1].Y.Value));

            model.Series.Add(lineSerie);
        }

        // The shared Y position for the three images is nudged upward when the axis gains extra
        // margin below or above, so the images stay clear of the bars and labels.
        var annotationYValue = 1.09;
        // Missing Y values count as 0 here, so only a real negative value adds the bottom margin.
        // Data margins are in screen units.
        var min = data.Series.SelectMany(x => x.Points).Min(point => point.Y.GetValueOrDefault());

        if (min < 0)
        {
            yAxis.MinimumDataMargin = 17; // Add spacing between limit line and text
            annotationYValue += 0.007;
        }

        var max = data.Series.SelectMany(x => x.Points).Max(point => point.Y.GetValueOrDefault());

        // Values above 0.955 reach the top of the range, so extra top margin is added and the
        // images are raised.
        if (max > 0.955)
        {
            yAxis.MaximumDataMargin = 20; // Add spacing between limit line and text
            annotationYValue += 0.07;
        }

        // The X positions 0.5, 3.5 and 6.5 are the centres of the three bar pairs.
        AddImageAnnotation(model, "angled-arrow-mb-1.png", 0.5);
        AddImageAnnotation(model, "angled-arrow-mb-2.png", 3.5);
        AddImageAnnotation(model, "angled-arrow-mb-3.png", 6.5);

        // Separator
        AddVerticalLineAnnotation(model, 2);
        AddVerticalLineAnnotation(model, 5);

        return model;

        // Loads an embedded image by name and places it, unclipped, at the captured
        // annotationYValue. A missing resource is silently skipped, so the chart still renders
        // without that image.
        void AddImageAnnotation(PlotModel plotModel, string name, double xValue)
        {
            using var stream = ResourceHelpers.GetResourceStream($"Resources.{name}");

            if (stream == null)
            {
                return;
            }

            var image = new OxyImage(stream);

            var imageAnnotation = new ImageAnnotation
            {
                ImageSource = image,
                X = new PlotLength(xValue, PlotLengthUnit.Data),
                Y = new PlotLength(annotationYValue, PlotLengthUnit.Data),
                Width = new PlotLength(1.4, PlotLengthUnit.Data),
                Interpolate = false,
                ClipByYAxis = false,
                ClipByXAxis = false
            };

            plotModel.Annotations.Add(imageAnnotation);
        }

        void AddVerticalLineAnnotation(PlotModel plotModel, int xValue)
        {
            model.Annotations.Add(new LineAnnotation
            {
                X = xValue,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Color = OxyColors.DarkGray,
                ClipByYAxis = false
            });
        }
    }
}
