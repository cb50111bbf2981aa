/*
 * Describes a graph to draw: title, type tag, X and left Y axes, an optional right Y axis, data
 * series, limit series and optional selectors and filters. GraphPoint allows a missing Y, which
 * the renderers turn into a gap or NaN. A custom converter writes a point list as a single
 * CSV-like JSON string and cannot read it back.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Peldetix.Service.Models;

namespace Peldetix.Service.Graphs;

[DebuggerDisplay("Type={GraphType}, Title={Title}, Series Count={Series.Count}")]
public class GraphData
{
    public string Title { get; set; } = string.Empty;
    public string GraphType { get; set; } = string.Empty;
    public GraphAxis XAxis { get; set; } = new();
    public GraphAxis YAxis { get; set; } = new();
    public GraphAxis? YAxis2 { get; set; }
    public IList<GraphSerie> Series { get; set; } = new List<GraphSerie>();
    public IList<GraphSerie> Limits { get; set; } = new List<GraphSerie>();
    public IList<GraphSerieSelector>? SerieSelectors { get; set; }
    public IList<GraphSerieFilter>? SerieFilters { get; set; }
    /// <summary>
    /// An all-empty graph counts as empty, and so does one with no series and no limits, because
    /// All is true on an empty list.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => Series.All(x => x.IsEmpty) && Limits.All(x => x.IsEmpty);
}

[DebuggerDisplay("({X}, {Y})")]
public class GraphPoint
{
    public GraphPoint()
    {
    }

    public GraphPoint(float x, float? y = null)
    {
        X = x;
        Y = y;
    }

    public float X { get; set; }
    public float? Y { get; set; }
    public bool HasYValue => Y != null;
}

/// <summary>
/// Writes a point list as one JSON string, with one "x;y" line per point. Read throws
/// NotSupportedException, so JSON written this way cannot be deserialized back.
/// </summary>
internal class GraphPointListJsonConverter : System.Text.Json.Serialization.JsonConverter<IList<GraphPoint>>
{
    public override IList<GraphPoint> Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        IList<GraphPoint> value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // For (1, 2.5) and (2, no Y) it writes "1;2.5\n2;"; an empty list writes "".
        var csv = value.Count != 0 ? string.Join('\n', value.Select(ConvertToCsvString)) : string.Empty;
        System.Text.Json.JsonSerializer.Serialize(writer, csv, options);
    }

    private string ConvertToCsvString(GraphPoint point)
    {
        // Invariant culture keeps "." as the decimal separator whatever the server locale; a
        // missing Y leaves the field after ";" empty.
        return point.X.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               ";" +
               (point.HasYValue ? point.Y!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
    }
}
