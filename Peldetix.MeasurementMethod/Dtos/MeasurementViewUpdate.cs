/*
 * Names a view type and its parameters; both default to empty, not null.
 */
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Dtos;

public class MeasurementViewUpdate
{
    public string ViewType { get; set; } = string.Empty;
    public ParametersDictionary Parameters { get; set; } = new();
}
