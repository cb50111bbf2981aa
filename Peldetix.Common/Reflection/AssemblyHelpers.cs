/*
 * Where the running program lives on disk.
 */
namespace Peldetix.Common.Reflection;

public static class AssemblyHelpers
{
    /// <summary>
    /// The folder of the application's files, without a trailing separator.
    /// </summary>
    public static string GetApplicationPath()
    {
        return Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    }
}
