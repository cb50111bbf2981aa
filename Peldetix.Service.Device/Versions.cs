/*
 * Firmware (this program) and system (the device OS) versions with their build stamps, as
 * SystemService reads them once at start.
 */
namespace Peldetix.Service.Device
{
    public class Versions
    {
        public Versions(string firmwareVersion, string firmwareBuild, string systemVersion, string systemBuild)
        {
            FirmwareVersion = firmwareVersion;
            FirmwareBuild = firmwareBuild;
            SystemVersion = systemVersion;
            SystemBuild = systemBuild;
        }

        public string FirmwareVersion { get; }
        public string FirmwareBuild { get; }
        public string SystemVersion { get; }
        public string SystemBuild { get; }

        /// <summary>
        /// Version with build, e.g. "1.02.03 (20240131120000)".
        /// </summary>
        public string FirmwareFullVersion => $"{FirmwareVersion} ({FirmwareBuild})";

        public string SystemFullVersion => $"{SystemVersion} ({SystemBuild})";
    }
}
