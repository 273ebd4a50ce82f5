/*
 * Property-grid type adapter for DepObject types. It claims support only when every given type
 * derives from DepObject, lists the browsable CLR properties of a type, and builds descriptors for
 * dependency properties. Each descriptor is cached in the dependency property's metadata for its
 * owner type. A property whose type is exactly IEnumerable<DepProperty> gets a list descriptor.
 * Every other case goes to the base adapter's descriptor creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using Obrivan.Dependency;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
    public class DepObjectTypeAdapter : ObjectTypeAdapter
    {
        protected override IEnumerable<IPropertyInfo> GetPropertyInfoForType(Type type)
        {
            ObjectExtensions.AssertParameterNotNull(type, "type");

            // A type whose display-info attribute reports EmptyType shows no properties, so
            // reflection is skipped.
            if (ReflectionUtils.GetAttributeValue<bool, TypeDisplayInfoAttribute>(type, a => a.EmptyType))
                return Enumerable.Empty<IPropertyInfo>();

            var properties = type.GetProperties();
            
            // Each reflected property is converted once through GetPropertyInfo and kept only if
            // that info is browsable; the query is lazy and runs again each time the result is
            // enumerated.
            return properties
                .Select(p => new
                    {
                        p,
                        pa = GetPropertyInfo(p)
                    })
                .Where(a => a.pa.IsBrowsable)
                .Select(a => a.pa);
        }

        public ObjectDescriptorBase GetDepPropertyDescriptor(Type ownerType, DepProperty depProp, string displayMode)
        {
            ObjectExtensions.AssertParameterNotNull(depProp, "depProp");
            ObjectExtensions.AssertParameterNotNull(ownerType, "ownerType");

            var metaInfo = depProp.GetMetadataForType(ownerType);
            // ReSharper disable PossibleMultipleEnumeration
            var apdi = metaInfo.GetMetadata<DepPropertyDesciptorMetaInfo>().FirstOrDefault();
            // The descriptor holder is created and stored in the owner-specific metadata on first
            // request. Its PropertyDescriptor store is then keyed by the adapter's full type name
            // plus "!" plus the display mode, so two adapter subclasses, or two modes, each get
            // their own cached descriptor.
            if (apdi == null)
                metaInfo.SetMetadata(apdi = new DepPropertyDesciptorMetaInfo());
            // ReSharper restore PossibleMultipleEnumeration

            return GeneralUtils.GetValueOrCreate(apdi.PropertyDescriptor, GetType().FullName + "!" + displayMode, dm => CreatePropertyDescriptor(CreatePropertyInfoFromDepProperty(ownerType, depProp), displayMode));
        }

        public virtual IPropertyInfo CreatePropertyInfoFromDepProperty(Type ownerType, DepProperty depProp)
        {
            ObjectExtensions.AssertParameterNotNull(depProp, "depProp");
            ObjectExtensions.AssertParameterNotNull(ownerType, "ownerType");

            // Collection-typed dependency properties get a collection-aware info; all others get a
            // plain DepPropertyInfo with no extra argument.
            var ti = GetTypeInfo(depProp.PropertyType);
            var ctti = ti as ObjectCollectionTypeInfo;
            if (ctti != null)
                return new DepCollectionPropertyInfo(ownerType, depProp, ctti, false);
            
            return new DepPropertyInfo(ownerType, depProp, ti, null, false);
        }

        protected override ObjectDescriptorBase CreatePropertyDescriptor(IPropertyInfo info, string displayMode)
        {
            ObjectExtensions.AssertParameterNotNull(info, "info");
            
            // Non-browsable infos produce no descriptor, so callers receive null.
            if (!info.IsBrowsable) return null;

            // Only an exact IEnumerable<DepProperty> type matches; derived or other collection
            // types fall through to the base.
            if (info.PropertyType == typeof(IEnumerable<DepProperty>))
                return new DepPropertyListDescriptor(info, displayMode);

            return base.CreatePropertyDescriptor(info, displayMode);
        }

        public override int GetLevelOfSupport(IEnumerable<Type> obj)
        {
            // Returns 10 when all types derive from DepObject, otherwise 0; an empty sequence also
            // yields 10 because All is true for no elements.
            return obj.All(o => typeof(DepObject).IsAssignableFrom(o)) ? 10 : 0;
        }
    }
}
