/*
 * A single data or limit series: label, hex color, marker, type, axis choice, points and extra
 * parameters. Its points are serialized through GraphPointListJsonConverter, so a serialized serie
 * cannot be read back from JSON. GraphSerieFilter pairs a label and color with a filter string.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;

namespace Peldetix.Service.Graphs;

[DebuggerDisplay("{Label}, Count={Points.Count}")]
public class GraphSerie
{
    /// <summary>
    /// Every new instance gets a fresh Guid, including one made by a deserializer before any stored
    /// Id is applied.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public SerieMarker Marker { get; set; } = SerieMarker.Circle;
    public string Label { get; set; } = string.Empty;
    public string Color { get; set; } = GraphColors.DefaultColor;

    [JsonConverter(typeof(GraphPointListJsonConverter))]
    public IList<GraphPoint> Points { get; set; } = new List<GraphPoint>();

    public ParametersDictionary Parameters { get; set; } = new();

    public GraphSerie()
    {
    }

    public GraphSerie(string label, string color)
    {
        Label = label;
        Color = color;
    }

    /// <summary>
    /// A call with only label and color binds to the two-argument constructor, which leaves Type at
    /// its enum default.
    /// </summary>
    public GraphSerie(string label, string color, bool useYAxis2 = false, SerieType type = SerieType.Line, SerieMarker marker = SerieMarker.Circle)
        : this(label, color)
    {
        UseYAxis2 = useYAxis2;
        Type = type;
        Marker = marker;
    }

    public SerieType Type { get; set; }
    public bool UseYAxis2 { get; set; }
    public string? Selector { get; set; }
    public string? Filter { get; set; }

    /// <summary>
    /// Serialized along with the points, while IsEmpty below is excluded from JSON.
    /// </summary>
    public int PointsCount => Points.Count;

    [JsonIgnore]
    public bool IsEmpty => PointsCount == 0;
}

[DebuggerDisplay("{Label}, Filter={Filter}")]
public class GraphSerieFilter
{
    public GraphSerieFilter(string label, string filter, string color)
    {
        Label = label;
        Filter = filter;
        Color = color;
    }

    /// <summary>
    /// Uses the label as the filter string as well.
    /// </summary>
    public GraphSerieFilter(string label, string color) : this(label, label, color)
    {
    }

    public string Label { get; set; }
    public string Filter { get; set; }
    public string Color { get; set; }
}
