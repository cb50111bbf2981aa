/*
 * One meter reading: label, raw value, its display text and a percentage.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public record MeterValueDto(string Label, double Value, string FormattedValue, double Percentage);
}
