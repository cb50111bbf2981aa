/*
 * Declares an empty internal attribute type, with analyzer warnings about empty classes silenced.
 */
#pragma warning disable IDE0065
// ReSharper disable once CheckNamespace
namespace Microsoft.CodeAnalysis;

#pragma warning disable S2094
#pragma warning disable RCS1102
#pragma warning disable RCS1129
#pragma warning disable CA1852
internal sealed class EmbeddedAttribute : System.Attribute { }
