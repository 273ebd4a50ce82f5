/*
 * Stores a property's metadata in the key-value storage inherited from DepObjectBase. There is one
 * PropertyTypeMetadata list per target type id, plus one cached typed view per type under a second
 * key. SetMetadata creates the per-type list on first use, adds the value under the metadata
 * type's id, and notifies the owning DepProperty once Property is set. TryGetMetadata reads values
 * back. It walks the target type and, when inherit is true, that type's bases and interfaces,
 * gathering entries stored under the requested metadata type or any type derived from it.
 */
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Dependency
{

    internal class PropertyMetadata : DepObjectBase
    {
        internal DepProperty Property = null;

        public static TypeIdInfo RegisterMetadata<T>()
        {
            return TypeId.RegisterType<T>();
        }

        #region Typed metadata interface

        public IEnumerable<object> GetMetadata(TypeIdInfo metadataType, TypeIdInfo forType, bool inherit)
        {
            IEnumerable<object> result;

            // Turns the null result of a miss into an empty sequence.
            if (!TryGetMetadata(metadataType, forType, inherit, out result))
                return Enumerable.Empty<object>();

            return result;
        }


        public bool TryGetMetadata(TypeIdInfo attrType, TypeIdInfo forType, bool inherit, out IEnumerable<object> result)
        {
            result = null;
            var hasResult = false;

            // BaseTypeIds is in descending order, and a type's own id is the largest, because
            // TypeId.RegisterType numbers bases and interfaces first. Take(1) therefore keeps only
            // the type itself, and with inherit the most derived type's entries come first.
            var types = inherit ? forType.BaseTypeIds : forType.BaseTypeIds.Take(1);

            foreach (var typeId in types)
            {
                var attrs = (PropertyTypeMetadata)GetValue(LookupEntry(typeId));

                if (ReferenceEquals(attrs, null))
                    continue;

                // Walking the derived ids lets a request for a metadata base type or interface
                // also return values stored under its subtypes.
                foreach (var derivedTypeId in attrType.DerivedTypeIds)
                {
                    var sublist = attrs.GetMetadata(derivedTypeId);

                    // Empty sublists are skipped, so hasResult reports only real hits. Concat is
                    // lazy and is evaluated when the caller enumerates.
                    if (sublist == null || !sublist.Any())
                        continue;

                    hasResult = true;
                    result = result == null ? sublist : result.Concat(sublist);
                }
            }
            return hasResult;
        }

        public TResult GetMetadataValue<TMetadata, TResult>(System.Func<TMetadata, TResult> selector, TypeIdInfo forType, TResult defaultValue = default(TResult), bool inherit = true)
        {
            IEnumerable<object> result;

            if (TryGetMetadata(Obrivan.Dependency.TypeId<TMetadata>.Info, forType, inherit, out result))
            {
                // Only the first match is selected. Given the ordering above, an entry on the type
                // itself takes precedence over one inherited from a base.
                return result.Cast<TMetadata>().Select(selector).FirstOrDefault();
            }

            return defaultValue;
        }

        public void SetMetadata(TypeIdInfo attrTypeId, TypeIdInfo forTypeId, object value)
        {
            var typeEntry = LookupEntry(forTypeId.Id);

            PropertyTypeMetadata attrList;

            if (!typeEntry.Found)
            {
                attrList = new PropertyTypeMetadata();
                SetValue(typeEntry, forTypeId.Id, attrList);
            }
            else
            {
                attrList = (PropertyTypeMetadata)GetValue(typeEntry);
            }


            // Passes along whether the metadata type implements IMultiMetadata, as recorded in its
            // TypeIdInfo.
            attrList.AddMetadata(attrTypeId.Id, value, attrTypeId.IsMultiAttribute);

            // Tell clients that metadata has changed.
            if (Property != null)
                Property.NotifyMetadataChange();
        }

        #endregion

        public IPropertyMetadataByType GetMetadatForType<T>()
        {
            return GetMetadatForType(TypeId<T>.Info);
        }

        public IPropertyMetadataByType GetMetadatForType(TypeIdInfo typeId)
        {
            // Example: for type id 5 the view is cached under 5 | 0xA000 = 0xA005, while
            // SetMetadata keeps that type's metadata list under 5 itself.
            var keyId = typeId.Id | 0xA000;
            var keyIndexEntry = LookupEntry(keyId);

            if (keyIndexEntry.Found)
                return (IPropertyMetadataByType)GetValue(keyIndexEntry);

            // Create a new instance of the metadata access proxy if no instance has been created before.
            IPropertyMetadataByType valueToStore = typeId.MetadataProxyCreator(this);
            // Stored under the same key, so later calls for this type return this same instance.
            SetValue(keyIndexEntry, keyId, valueToStore);
            return valueToStore;
        }
    }



    
}
