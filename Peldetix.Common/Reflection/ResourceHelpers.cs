/*
 * Opens resources embedded in the calling assembly by the end of their name, so callers need not
 * know the assembly's root namespace.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Peldetix.Common.Reflection;

public static class ResourceHelpers
{
    /// <summary>
    /// Returns null when the calling assembly holds no resource of that name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Stream? GetResourceStream(string name)
    {
        var assembly = Assembly.GetCallingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
                                   .FirstOrDefault(x => x == name || x.EndsWith("." + name, StringComparison.Ordinal));

        return resourceName == null ? null : assembly.GetManifestResourceStream(resourceName);
    }
}
