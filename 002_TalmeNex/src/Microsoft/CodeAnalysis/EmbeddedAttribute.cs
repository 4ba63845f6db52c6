/*
 * Declares an empty, sealed, internal attribute class that serves as a marker.
 */
#nullable enable

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
