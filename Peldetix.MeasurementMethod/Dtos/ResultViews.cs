/*
 * A list of result views, each holding a name, an Id, parameters and optional table or graph data.
 * Each construction draws a new random Guid, which a later property assignment can overwrite.
 * Generate is left out of JSON and starts null despite its type, so invoking it before assignment
 * throws NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Threading;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Dtos;

[DebuggerDisplay("{Views.Count} Views")]
public class ResultViews
{
    public List<ResultView> Views { get; set; } = new();
}

[DebuggerDisplay("Name={Name}, Id={Id}")]
public class ResultView
{
    public ResultView() : this(string.Empty, false)
    {
    }

    public ParametersDictionary Parameters { get; set; } = new();

    public ResultView(string name, bool isGraphView)
    {
        Name = name;
        Id = Guid.NewGuid();
        IsGraphView = isGraphView;
    }

    public string Name { get; set; }
    public Guid Id { get; set; }
    public bool IsGraphView { get; set; }
    public TableData? TableData { get; set; } = null;
    public GraphData? GraphData { get; set; } = null;

    [JsonIgnore]
    public Action<CancellationToken> Generate { get; set; } = null!;
}
