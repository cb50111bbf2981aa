/*
 * Request for a CSV export: target path, file name and the measurement selection.
 */
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class CsvExportDto
    {
        public string? Path { get; set; }
        public string? Name { get; set; }
        public SelectedMeasurement SelectedMeasurement { get; set; } = new();
    }
}
