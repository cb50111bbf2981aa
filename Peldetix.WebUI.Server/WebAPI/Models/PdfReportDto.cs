/*
 * Names a PDF report and its path, with the printing parameters, which start as a new default
 * object.
 */
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class PdfReportDto
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public MultipleReportParametersDto PrintingParameters { get; set; } = new();
    }
}
