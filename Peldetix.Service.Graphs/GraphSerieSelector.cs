/*
 * A choice offered to the viewer of a graph: the series whose Selector equals this Selector are
 * shown together under the label.
 */
using System.Diagnostics;

namespace Peldetix.Service.Graphs;

[DebuggerDisplay("{Label}, Selector={Selector}")]
public class GraphSerieSelector
{
    public GraphSerieSelector(string label, string selector)
    {
        Label = label;
        Selector = selector;
    }

    public string Label { get; set; }
    public string Selector { get; set; }
}
