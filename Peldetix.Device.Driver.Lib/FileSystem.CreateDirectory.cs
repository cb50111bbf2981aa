namespace Peldetix.Device.Driver.Lib;

using System;
using System.IO;

public static partial class FileSystem
{
    /// <summary>
    /// Creates one directory (the security attributes of the Win32 call are not used).
    /// </summary>
    private static void CreateDirectory(string path, IntPtr securityAttributes)
    {
        Directory.CreateDirectory(path);
    }
}
