/*
 * Pairs a Type with an integer id, the ids of its base and derived types, a multi-attribute flag
 * and a factory for per-type metadata proxies, all assigned once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.Dependency
{
    public class TypeIdInfo
    {
        #region Constructor
        internal TypeIdInfo(Type type, int id, IEnumerable<int> baseTypeIds, HashSet<int> derivedTypeIds, bool isMultiAttribute, Func<PropertyMetadata, IPropertyMetadataByType> metadatProxyCreator)
        {
            Type = type;
            Id = id;
            BaseTypeIds = baseTypeIds;
            DerivedTypeIdInternal = derivedTypeIds;
            // AsEnumerable returns the same set under a sequence type, so ids later added through
            // DerivedTypeIdInternal also appear here.
            DerivedTypeIds = derivedTypeIds.AsEnumerable();
            IsMultiAttribute = isMultiAttribute;
            MetadataProxyCreator = metadatProxyCreator;
        }

        #endregion

        #region Public Properties
        public int Id { get; private set; }

        public IEnumerable<int> BaseTypeIds { get; private set; }

        public IEnumerable<int> DerivedTypeIds { get; private set; }

        internal HashSet<int> DerivedTypeIdInternal { get; private set; }

        internal bool IsMultiAttribute { get; private set; }

        internal Func<PropertyMetadata, IPropertyMetadataByType> MetadataProxyCreator { get; private set; }

        public Type Type { get; private set; }

        #endregion
    }
}
