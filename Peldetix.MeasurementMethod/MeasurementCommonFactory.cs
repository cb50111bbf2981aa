/*
 * Uses reflection to gather every visible, non-abstract type in this assembly whose namespace ends
 * in ".Dtos", and returns them as known types.
 */
using System.Reflection;

namespace Peldetix.MeasurementMethod;

public static class MeasurementCommonFactory
{
    public static List<Type> GetOpenApiKnownTypes()
    {
        return Assembly
            .GetExecutingAssembly()
            .GetTypes()
            .Where(t => t.IsVisible && t.IsAbstract is false && (t.Namespace?.EndsWith(".Dtos") ?? false))
            .ToList();
    }
}
