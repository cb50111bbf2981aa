/*
 * Pairs rendered graph image bytes with a type string; both default to empty.
 */
namespace Peldetix.Service.Graphs;

public class Graph {
	public string Type { get; set; } = string.Empty;
	public byte[] Data { get; set; } = Array.Empty<byte>();

	public Graph() { }
	public Graph(string type, byte[] data) {
		Type = type;
		Data = data;
	}
}
