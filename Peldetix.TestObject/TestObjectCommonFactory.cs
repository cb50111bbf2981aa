/*
 * Lists every externally visible, non-abstract type in the executing assembly whose namespace ends
 * with ".Dtos"; types in the global namespace are skipped.
 */
using System.Reflection;

namespace Peldetix.TestObject;

public class TestObjectCommonFactory
{
    public static List<Type> GetOpenApiKnownTypes()
    {
        return Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
    }
}
