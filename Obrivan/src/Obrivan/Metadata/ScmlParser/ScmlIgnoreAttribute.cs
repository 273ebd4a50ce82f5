using System;

namespace Obrivan.Metadata.ScmlParser
{
    /// <summary>
    /// Keeps a type out of the SCML tag registry and the types offered for editing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class ScmlIgnoreAttribute : Attribute
    {
    }
}
