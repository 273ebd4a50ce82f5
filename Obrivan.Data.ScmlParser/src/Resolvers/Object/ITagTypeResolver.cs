using System;
using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    /// <summary>
    /// Maps tag names to CLR types and back.
    /// </summary>
    public interface ITagTypeResolver
    {
        /// <summary>
        /// Returns the type registered for a tag, or null.
        /// </summary>
        Type GetTypeFromName(string tagName);

        string GetNameFromType(Type type);

        IEnumerable<string> AllTagTypes { get; }
    }
}
