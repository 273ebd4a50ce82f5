/*
 * Assigns integer ids to types and records, for each type, the ids of itself, its base classes and
 * its interfaces. It also records the ids of all registered types derived from it. RegisterType
 * registers bases and interfaces recursively before taking the next id, so a type's own id is
 * larger than the ids of its ancestors; PropertyMetadata relies on this when ordering lookups.
 * Each TypeIdInfo also carries a compiled factory for the typed metadata view, and TypeId<T>
 * caches the info per generic argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Obrivan.Utils;

namespace Obrivan.Dependency
{
    
    public class TypeId
    {
        /// <summary>
        /// Ids start at 1 and grow by one per registered type; they are never reused.
        /// </summary>
        private static int NextMetadataId = 1;
        private static readonly Dictionary<Type, TypeIdInfo> RegisteredTypeIds = new Dictionary<Type, TypeIdInfo>();
        private static readonly Dictionary<int, TypeIdInfo> RegisteredTypeIdById = new Dictionary<int, TypeIdInfo>();

        protected TypeId() { }

        public static TypeIdInfo GetTypeIdInfo(Type type)
        {
            TypeIdInfo result;

            // Unknown types are registered on first request, so a non-null type always gets an
            // info back.
            return RegisteredTypeIds.TryGetValue(type, out result) ? result : RegisterType(type);
        }

        public static TypeIdInfo GetTypeInfoById(int typeId)
        {
            TypeIdInfo typeIdInfo;
            // Returns null for an id that was never assigned.
            RegisteredTypeIdById.TryGetValue(typeId, out typeIdInfo);
            return typeIdInfo;
        }

        public static TypeIdInfo RegisterType(Type type)
        {
            type = type.AssertParameterNotNull("type");

            if (RegisteredTypeIds.ContainsKey(type))
                return RegisteredTypeIds[type];
            
            // Example: for B : A, where A implements IX, registering B first registers A. That
            // registers IX as 1, then A takes 2, and B gets 3.
            if (type.BaseType != null && type.BaseType != typeof(object))
            {
                RegisterType(type.BaseType);
            }

            foreach (var iface in type.GetInterfaces())
            {
                RegisterType(iface);
            }
            
            int typeId = NextMetadataId++;
            // For that example BaseTypeIds is [3, 2, 1]: the ancestors' ids plus the type's own
            // id, with duplicates removed, highest first.
            TypeIdInfo result = RegisteredTypeIds[type] = new TypeIdInfo(
                type,
                typeId,
                (from baseType in GetBaseClassIdsInternal(type).Concat(Enumerable.Repeat(typeId, 1)).Distinct() orderby baseType descending select baseType).ToArray(),
                new HashSet<int>(), 
                typeof(IMultiMetadata).IsAssignableFrom(type),
                CreateMetadataProxyCreator(type));

            RegisteredTypeIdById[result.Id] = result;

            // Each id in BaseTypeIds, including the type's own, gains this type in its derived
            // set, so IX's set becomes {1, 2, 3}. The by-id lookup finds every entry because the
            // ancestors were registered above.
            foreach (int baseTypeId in result.BaseTypeIds)
            {
                RegisteredTypeIdById[baseTypeId].DerivedTypeIdInternal.Add(result.Id);
            }

            return result;
        }

        private static Func<PropertyMetadata, IPropertyMetadataByType> CreateMetadataProxyCreator(Type t)
        {
            // Compiles pm => new PropertyMetadataByType<T>(pm) once per type, so creating views
            // later needs no reflection.
            var declTypeParam = Expression.Parameter(typeof(PropertyMetadata));
            
            var proxyType = typeof(PropertyMetadataByType<>).MakeGenericType(t);
            var proxyCtor = proxyType.GetConstructor(new [] { typeof(PropertyMetadata) }).AssertNotNull("Unexpected null");
            var proxyExpr = Expression.New(proxyCtor, declTypeParam);
            var lambda = Expression.Lambda<Func<PropertyMetadata, IPropertyMetadataByType>>(proxyExpr, declTypeParam);
            
            return lambda.Compile();
        }

        public static TypeIdInfo RegisterType<T>()
        {
            return RegisterType(typeof(T));
        }

        private static IEnumerable<int> GetBaseClassIdsInternal(Type type)
        {
            Type t;

            // Walks from the type up to, but not including, object. The type's own class id is
            // skipped but its interfaces are yielded. Indexing RegisteredTypeIds requires all of
            // these to be registered already, which RegisterType ensures.
            for (t = type; t != typeof(object) && t != null; t = t.BaseType)
            {
                if (t != type)
                {
                    var info = TypeId.RegisteredTypeIds[t];

                    yield return info.Id;
                }

                foreach (var i in t.GetInterfaces())
                {
                    var infoIface = TypeId.RegisteredTypeIds[i];
                    yield return infoIface.Id;
                }
            }
        }

    }

    internal class TypeId<T> : TypeId
    {
        private TypeId() { }

        public static TypeIdInfo Info
        {
            get;
            private set;
        }

        /// <summary>
        /// Runs once per closed T, so Info is resolved a single time and afterwards read without a
        /// dictionary lookup.
        /// </summary>
        static TypeId()
        {
            Info = GetTypeIdInfo(typeof(T));
        }

    }
}
