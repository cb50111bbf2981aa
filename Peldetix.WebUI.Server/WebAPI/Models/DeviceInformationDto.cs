/*
 * Reports the device's network, time, software and identity details, as read from the settings
 * dump. Every field is nullable, so a value the dump does not contain stays null.
 */
namespace Peldetix.WebUI.Server.WebAPI.Models
{
    /// <summary>
    /// The device's settings as the settings script dumps them, with the instrument's identity.
    /// </summary>
    public class DeviceInformationDto
    {
        public string? Hostname { get; set; }
        public DateTimeOffset? SystemTime { get; set; }
        public string? Timezone { get; set; }
        public string? IpAddress { get; set; }
        public string? Netmask { get; set; }
        public string? Gateway { get; set; }
        public string? OsVersion { get; set; }
        public string? OsBuild { get; set; }
        public string? SwVersion { get; set; }
        public string? SwBuild { get; set; }
        public string? DeviceType { get; set; }
        public string? SerialNumber { get; set; }
        public string? FirmwareVersion { get; set; }
        /// <summary>
        /// The calibration dates are kept as the strings the dump provides, not parsed into dates.
        /// </summary>
        public string? CalibrationDate { get; set; }
        public string? CalibrationDueDate { get; set; }
    }
}
