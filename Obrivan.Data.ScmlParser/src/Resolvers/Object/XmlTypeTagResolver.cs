/*
 * Builds a two-way map between tag names and types from (prefix, assembly, namespace) entries,
 * then answers lookups in both directions. The constructor scans each named loaded assembly, and
 * RegisterType adds more pairs later. Type-to-tag lookups also compute and cache a default name
 * for unknown types, which tag-to-type lookups never see.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Obrivan.Utils;
using System.Xml.Serialization;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public class XmlTypeTagResolver : ITagTypeResolver
    {
        private readonly Dictionary<string, Type> registeredTags;
        private readonly Dictionary<Type, string> registeredTypes;

        public XmlTypeTagResolver(IEnumerable<Tuple<string, string, string>> namespaces)
        {
            // Keyed by simple assembly name; if two loaded assemblies share a name, the first
            // listed wins. An entry naming an assembly that is not loaded makes the indexer below
            // throw KeyNotFoundException.
            Dictionary<string, Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies().ToLookup(a => a.GetName().Name).ToDictionary(g => g.Key, g => g.First());
            // Keeps top-level, concrete, non-generic, non-interface types whose namespace equals
            // the entry's third string, or whose full name equals it so one type can be named. It
            // skips compiler-generated, "<>"-named and ScmlIgnore types, and pairs each with
            // XmlTypeAttribute.TypeName, passing the type's Name as fallback.
            IEnumerable<Tuple<Tuple<Tuple<Tuple<string, string, string>, Assembly>, Type>, string>> types = namespaces.Select(ns => Tuple.Create(ns, assemblies[ns.Item2])).SelectMany(a => a.Item2.GetTypes(), (a, t) => Tuple.Create(a, t)).Where(a => !a.Item2.IsNested).Where(a => a.Item2.Namespace == a.Item1.Item1.Item3 || a.Item2.FullName == a.Item1.Item1.Item3).Where(a => !a.Item2.IsDefined(typeof(global::System.Runtime.CompilerServices.CompilerGeneratedAttribute), true)).Where(a => !a.Item2.Name.StartsWith("<>", StringComparison.Ordinal)).Where(a => !a.Item2.IsDefined(typeof(Metadata.ScmlParser.ScmlIgnoreAttribute), true)).Where(a => !a.Item2.IsInterface).Where(a => !a.Item2.IsAbstract).Where(a => !a.Item2.IsGenericType).Where(a => !a.Item2.IsAbstract || !a.Item2.IsSealed).Select(a => Tuple.Create(a, a.Item2.GetAttributeValue<string, XmlTypeAttribute>(c => c.TypeName, a.Item2.Name, true)));

            // A null or empty prefix gives the bare name, otherwise "prefix:name"; prefix "s" with
            // type Button gives "s:Button".
            List<Tuple<string, Type>> list = types.Select(e => Tuple.Create((String.IsNullOrEmpty(e.Item1.Item1.Item1.Item1) ? "" : e.Item1.Item1.Item1.Item1 + ":") + e.Item2, e.Item1.Item2)).ToList();
            // ToDictionary throws ArgumentException if two entries yield the same tag, or if one
            // type is picked up by two entries.
            registeredTags = list.ToDictionary(e => e.Item1, e => e.Item2);
            registeredTypes = list.ToDictionary(e => e.Item2, e => e.Item1);
        }

        public void RegisterType(Type type)
        {
            type = type.AssertParameterNotNull("type");

            String tagName = type.GetAttributeValue<string, XmlTypeAttribute>(a => a.TypeName, type.Name, true);
            // Add throws if the tag or the type is already present.
            registeredTags.Add(tagName, type);
            registeredTypes.Add(type, tagName);
        }

        public Type GetTypeFromName(string tagName)
        {
            return GeneralUtils.GetValueOrDefault(registeredTags, tagName, null);
        }

        public string GetNameFromType(Type type)
        {
            String value = GeneralUtils.GetValueOrDefault(registeredTypes, type, null);

            // The default is cached in registeredTypes only, so GetTypeFromName will not map it
            // back to the type.
            if (value == null)
            {
                value = this.GetDefaultTypeName(type);
                registeredTypes.Add(type, value);
            }
           
            return value;
        }

        public virtual string GetDefaultTypeName(Type type)
        {
            type = type.AssertParameterNotNull("type");

            // A closed type such as List<int> becomes List`1, and the name is cut at the backtick,
            // giving "List".
            if (type.IsGenericType)
            {
                type = type.GetGenericTypeDefinition();
            }

            if (type.IsGenericTypeDefinition)
            {
                return type.Name.Substring(0, type.Name.IndexOf('`'));
            }

            return type.Name;
        }

        public IEnumerable<string> AllTagTypes
        {
            get
            {
                // This is a live key view: later RegisterType calls appear here, but defaults
                // cached by GetNameFromType do not.
                return registeredTags.Keys;
            }
        }
    }
}
