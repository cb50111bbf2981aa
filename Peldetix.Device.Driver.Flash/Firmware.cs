using System;
using System.Collections.Generic;
using System.IO;

namespace Peldetix.Device.Driver.Flash
{
    public class FirmwareInfo
    {
        public FirmwareInfo() : this(null, new Version()) {;}

        public FirmwareInfo(string filename, Version version)
        {
            FwFileName = filename;
            FwVersion = version;
        }

        public string FwFileName { get; }
        public Version FwVersion { get; }

    }

    public static class Firmware
    {
        /// <summary>
        ///     Extracts the A20 version from the filename (standard name pattern).
        /// </summary>
        /// <param name="filename"> Filename (with or without path) </param>
        /// <returns> A20 firmwareversion </returns>
        public static Version GetA20Version(string filename)
        {
            // Takes the four characters at positions 6 to 9 of the bare file name, so the name
            // must be at least 10 characters long; a path prefix does not matter because
            // FileInfo.Name removes it.
            return new Version(new FileInfo(filename).Name.Substring(6, 4));
        }
        
        /// <summary>
        /// The version starts at the index of the first '*' in the filter, so the file names
        /// matched by the filter must have their version there. For the pattern "80100-*.mot" that
        /// index is 6.
        /// </summary>
        public static Version GetA20Version(string filename, string Filter)
        {
            // Find the start position of the specific version string
            int begin = Filter.IndexOf("*", StringComparison.Ordinal);

            // extract current file version
            string fn = new FileInfo(filename).Name;

            // A name that is too short or that holds a non-numeric version gives Version 0.0
            // instead of an exception. A 0.0 result never wins the newest-version comparisons.
            try
            {
                // extract string for a20 version.
                string tmp = fn.Substring(begin, 4);
                // add assembly file identifier.
                if (filename.EndsWith(".deb")) 
                    tmp += ".1";
                // Four characters such as "1003" form a one-part string, and Version needs at
                // least two parts, so that case ends in the catch. Only ".deb" names, which get
                // ".1" added, parse here.
                return new Version(tmp);
            }
            catch (Exception)
            {
                // in case of exception
                return new Version();
            }
        }

        /// <summary>
        ///     Find the newest firmware version from a list of paths with corresponding pattern.
        /// </summary>
        /// <param name="folders"> List of folders </param>
        /// <param name="filters"> List of file filters to match </param>
        /// <returns> FirmwareInfo Item_1=Filename, Item_2=Version </returns>
        public static FirmwareInfo FindA20Version(IEnumerable<string> folders, ICollection<string> filters)
        {
            // Starts at Version 0.0, so a file wins only if its version is strictly greater. If
            // every folder is empty or missing, the result has a null file name.
            var fwInfo = new FirmwareInfo();

            foreach (string folder in folders)
            {
                foreach (string filter in filters)
                {
                    var fwi = FindA20Version(folder, filter);

                    // On equal versions the earlier folder/filter pair is kept, because the test
                    // is strictly greater.
                    if (fwi.FwVersion > fwInfo.FwVersion)
                        fwInfo = fwi;
                }
            }

            return fwInfo;
        }

        /// <summary>
        ///     Find the newest firmware version from a folder with corresponding filter.
        /// </summary>
        /// <param name="folder"> The folder </param>
        /// <param name="filter"> The filter </param>
        /// <returns> FirmwareInfo Item_1=Filename, Item_2=Version </returns>
        public static FirmwareInfo FindA20Version(string folder, string filter)
        {
            var fwi = new FirmwareInfo();

            if (!Directory.Exists(folder))
                return fwi;

            // Enumeration order is not sorted, so when two files have the same version, the one
            // returned is whichever the file system lists first.
            foreach (string firmware in Directory.EnumerateFiles(folder, filter))
            {
                var fwv = new FirmwareInfo(firmware, GetA20Version(firmware, filter));
                if (fwv.FwVersion > fwi.FwVersion)
                    fwi = fwv;
            }

            return fwi;
        }

        public static FirmwareInfo GetA20Version(string folder, string filter, string version)
        {
            if (!Directory.Exists(folder))
                return new FirmwareInfo();

            // Version.Parse throws on a malformed version string. This happens before any file is
            // looked at.
            var ver = Version.Parse(version);
            foreach (string firmware in Directory.EnumerateFiles(folder, filter))
            {
                var fwv = new FirmwareInfo(firmware, GetA20Version(firmware, filter));
                // Returns the first file whose parsed version equals the requested one exactly. If
                // none matches, the result has a null file name.
                if (fwv.FwVersion == ver)
                    return fwv;
            }

            return new FirmwareInfo();
        }

        public static FirmwareInfo GetNewestFirmware(FirmwareType fw)
        {
            return FindA20Version(GetFwPaths(), GetFwPatterns(fw));
        }

        public static FirmwareInfo GetNewestFirmware(string folder, FirmwareType fw)
        {
            return FindA20Version(folder, GetFwPattern(fw));
        }

        public static FirmwareInfo GetFirmwareVersion(string folder, FirmwareType fw, string version)
        {
            return GetA20Version(folder, GetFwPattern(fw), version);
        }

        public static IEnumerable<string> GetFwPaths()
        {
            var exePath = AppDomain.CurrentDomain.BaseDirectory;
            // Firmware is looked up only in a "firmware" folder under the application base
            // directory.
            string firmwarePath = Path.Combine(exePath, "firmware");
            return new List<string> {firmwarePath};
        }

        public static ICollection<string> GetFwPatterns(FirmwareType fw)
        {
            return new List<string> {GetFwPattern(fw)};
        }

        public static string GetFwPattern(FirmwareType fw)
        {
            string prefix = GetFwProductId(fw);
            // An unmapped board type falls back to "*.mot". In that case GetA20Version finds no
            // '*' in the prefix position and takes index 0 for the version.
            return !string.IsNullOrEmpty(prefix) ? $"{prefix}-*.mot" : "*.mot";
        }

        public static string GetFwProductId(FirmwareType type)
        {
            switch (type)
            {
                case FirmwareType.CAPO_MAIN_RX210:
                    // Each product id must be five characters so that the "-" sits at index 5 and
                    // the version starts at index 6.
                    return "80059";
                case FirmwareType.CAPO_MAIN_RX660:
                    return "80100";
                case FirmwareType.CAPO_OOC_RX210:
                    return "80061";
                case FirmwareType.CAPO_OOC_RX660:
                    return "80101";
                case FirmwareType.CTT1_RX210:
                    return "80066";
                case FirmwareType.CTT1_RX660:
                    return "80102";
                case FirmwareType.MATOS_MAIN_RX210:
                    return "80072";
                case FirmwareType.MATOS_MAIN_RX660:
                    return "80097";
                case FirmwareType.MATOS_TR_RX210:
                    return "80073";
                case FirmwareType.MATOS_TR_RX660:
                    return "80098";
                // TR4_RX660 shares the product id of CAPO_MAIN_RX660, so both find the same files.
                case FirmwareType.TR4_RX660:
                    return "80100";
            }

            return string.Empty;
        }
    }
}
