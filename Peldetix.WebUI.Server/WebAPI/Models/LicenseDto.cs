/*
 * Pairs a licence option with its remaining days and its validity.
 */
using Peldetix.MeasurementMethod;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public record LicenseDto(LicenseOption Option, int RemainingDays, bool IsValid);
}
