/*
 * Start request holding a mode and parameters. The initializer sets "A", while DefaultValue only
 * annotates that default.
 */
using System.ComponentModel;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Dtos;

public class StartMeasurementParameters
{
    [DefaultValue("A")]
    public string Mode { get; set; } = "A";
    public ParametersDictionary Parameters { get; set; } = new();
}
