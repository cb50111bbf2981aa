/*
 * Describes one chart axis: its label, unit, category value strings, displayed and full ranges,
 * value type and formatter.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Peldetix.Service.Graphs;

[DebuggerDisplay("{Label}, Count={Values.Count}")]
public class GraphAxis {
	public string Label { get; set; } = string.Empty;
	public string Unit { get; set; } = string.Empty;
	public List<string> Values { get; set; } = new();

	public GraphAxisRange Range { get; set; }
	public GraphAxisRange FullRange { get; set; }

	public AxisValueType ValueType { get; set; }
	/// <summary>
	/// This is left out of JSON output, and it stays null unless assigned.
	/// </summary>
	[JsonIgnore]
	public Func<double, string> ValueFormatter { get; set; }

	public GraphAxis() { }
}
