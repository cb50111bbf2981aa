/*
 * Axis bounds with a fixed-range flag; defaults cover all floats.
 */
namespace Peldetix.Service.Graphs;

public record struct GraphAxisRange(float Minimum = float.MinValue, float Maximum = float.MaxValue, bool IsFixRange = false);
