/*
 * Lets callers add a namespace entry as three strings (prefix, assembly name, namespace), stored
 * as one tuple.
 */
using System;
using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public class NamespaceCollection : List<Tuple<string, string, string>>
    {
        public void Add(string prefix, string assembly, string ns)
        {
            Add(Tuple.Create(prefix, assembly, ns));
        }
    }
}
