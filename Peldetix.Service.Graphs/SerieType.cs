/*
 * How a serie is drawn, and the marker drawn at each of its points.
 */
namespace Peldetix.Service.Graphs;

public enum SerieType
{
    Line,
    Scatter,
    Bar
}

public enum SerieMarker
{
    None,
    Circle,
    Square,
    Triangle,
    Star,
    Point
}
