/*
 * Declares internal nullable-metadata attributes in System.Runtime.CompilerServices; each just
 * keeps the byte flags handed to its constructor in a public readonly field.
 */
#pragma warning disable IDE0065

// ReSharper disable once CheckNamespace
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
    AllowMultiple = false, Inherited = false)]
internal sealed class NullableContextAttribute : Attribute
{
    /// <summary>
    /// Default nullability byte for members inside the annotated type or method.
    /// </summary>
    public readonly byte Flag;

    public NullableContextAttribute(byte b)
    {
        Flag = b;
    }
}

[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter |
    AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    public NullableAttribute(byte b)
    {
        // Wraps a single byte as a one-element array, so readers always see an array.
        NullableFlags = new[] { b };
    }

    public NullableAttribute(byte[] b)
    {
        NullableFlags = b;
    }
}
