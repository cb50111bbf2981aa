/*
 * Holds the selected tap index on each side, the offered modes and tap modes, a view type and
 * parameters. By default only mode "A" is offered, and DefaultModeIndex 0 selects it.
 */
using System;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Dtos;
public class MeasurementMethodState
{
    public int HSideSelectedTapIndex { get; set; }
    public int XSideSelectedTapIndex { get; set; }
    public string[] AvailableModes { get; set; } = new[] { "A" };
    public int DefaultModeIndex { get; set; }
    public string[] AvailableTapModes { get; set; } = Array.Empty<string>();
    public string ViewType { get; set; } = string.Empty;
    public ParametersDictionary Parameters { get; set; } = new();
}
