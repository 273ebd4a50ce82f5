using System;
using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Maps tag names and CLR types to <see cref="IObjectType" />s.
    /// </summary>
    public interface ITypeResolver
    {
        /// <summary>
        /// Returns the type for a tag, or null when the tag is unknown.
        /// </summary>
        IObjectType ResolveTagName(string typeName);

        IObjectType ResolveType(Type type);

        string TypeToTagName(IObjectType type);

        IEnumerable<IObjectType> AllObjectTypes { get; }

        IEnumerable<IObjectType> CachedObjectTypes { get; }
    }
}
