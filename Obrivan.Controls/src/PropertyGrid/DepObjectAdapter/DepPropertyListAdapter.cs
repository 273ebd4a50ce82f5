/*
 * Builds the property-grid list for objects that carry dependency properties. Names come from the
 * descriptor's getter, are kept only where the type adapter yields a descriptor, and are grouped
 * into categories. Category info is read once from attributes on the owning type and then cached
 * by name. Because the cache lasts across refreshes, the same name always gives back the same
 * category instance. The base class's reference check in UpdateValue relies on that, so existing
 * category nodes are kept on refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using Obrivan.Dependency;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
    public class DepPropertyListAdapter : ObjectDynamicPropertyListAdapter<DepProperty, CategoryDisplayInfo>
    {
        #region Fields

        /// <summary>
        /// Cache of category info by category name. Entries are never removed, so later properties
        /// reuse the info built for the first property seen in each category.
        /// </summary>
        private readonly Dictionary<string, CategoryDisplayInfo> _Categories = new Dictionary<string, CategoryDisplayInfo>();

        #endregion

        #region Constructor

        public DepPropertyListAdapter(ObjectAdapter adapter, DepPropertyListDescriptor propDesc)
            : base(adapter, propDesc)
        {
        }

        #endregion

        #region Methods


        /// <summary>
        /// The style argument is ignored. The style always comes from the category info's StyleKey.
        /// </summary>
        public override ObjectDynamicPropertyCategoryAdapter<CategoryDisplayInfo> CreateCategory(CategoryDisplayInfo name, ObservableCollection<ObjectItemAdapterBase> children, object style = null)
        {
            name.AssertParameterNotNull("name");
            return new DepPropertyCategoryAdapter(ObjectAdapter, name, children, name.StyleKey);
        }

        protected override int GetCatOrderIndex(CategoryDisplayInfo categoryInfo)
        {
            categoryInfo.AssertParameterNotNull("categoryInfo");
            return categoryInfo.OrderIndex;
        }

        protected override bool IsCategoryVisible(CategoryDisplayInfo categoryInfo)
        {
            categoryInfo.AssertParameterNotNull("categoryInfo");
            return categoryInfo.IsBrowsable;
        }

        /// <summary>
        /// A property counts as browsable only when the type adapter returns a descriptor for the
        /// owner type, the property and the current display mode. The cast throws if the type
        /// adapter is not a DepObjectTypeAdapter.
        /// </summary>
        public override bool IsPropertyBrowsable(DepProperty property)
        {
            property.AssertParameterNotNull("property");

            var descriptor = (DepObjectTypeAdapter) ObjectAdapter.TypeAdapter;

            var prop = descriptor.GetDepPropertyDescriptor(GetPropertyOwnerType(property), property, Descriptor.DisplayMode);
            return prop != null;
        }

        /// <summary>
        /// Returns null when no descriptor exists. The base UpdateValue skips null adapters, so
        /// such properties show no row.
        /// </summary>
        public override ObjectItemAdapterBase CreateItemAdapter(DepProperty propertyName)
        {
            propertyName.AssertParameterNotNull("propertyName");
            var descriptor = (DepObjectTypeAdapter) ObjectAdapter.TypeAdapter;
            var depPropertyDesciptor = descriptor.GetDepPropertyDescriptor(GetPropertyOwnerType(propertyName),
                propertyName, Descriptor.DisplayMode);
            if (depPropertyDesciptor == null)
                return null;

            return (ObjectItemAdapterBase)depPropertyDesciptor.GetItemAdapter(ObjectAdapter);
        }

        /// <summary>
        /// The `as` cast gives null when the getter's result is not a sequence of DepProperty.
        /// </summary>
        public override IEnumerable<DepProperty> GetPropertyNames(object o)
        {
            return ((DepPropertyListDescriptor)Descriptor).Getter(o) as IEnumerable<DepProperty>;
        }

        /// <summary>
        /// Properties without a PropertyDisplayInfoAttribute get int.MaxValue, so they sort after
        /// every ordered property.
        /// </summary>
        protected override int GetDynamicPropertyOrderIndex(DepProperty propertyName)
        {
            propertyName.AssertParameterNotNull("propertyName");
            return GetPropertyMetadata(propertyName)
                .GetMetadataValue<PropertyDisplayInfoAttribute, int>(a => a.OrderIndex, int.MaxValue);
        }

        /// <summary>
        /// Picks the more specific type. For example, if OwnerType is a base class and CommonType
        /// derives from it, CommonType is returned; if CommonType is unrelated, OwnerType is
        /// returned.
        /// </summary>
        protected virtual Type GetPropertyOwnerType(DepProperty propertyName)
        {
            propertyName.AssertParameterNotNull("propertyName");
            if (!propertyName.OwnerType.IsAssignableFrom(ObjectAdapter.CommonType))
            {
                return propertyName.OwnerType;
            }

            return ObjectAdapter.CommonType;
        }

        protected virtual IPropertyMetadataByType GetPropertyMetadata(DepProperty propertyName)
        {
            propertyName.AssertParameterNotNull("propertyName");

            //Find metadata for exact property owner type. Weird propertis may not have metadata for more specific (by derriving type) owner type
            return propertyName.GetMetadataForType(propertyName.OwnerType);     
        }

        /// <summary>
        /// Works out the category key for one property, then builds and caches its display info on
        /// the first use of that name.
        /// </summary>
        protected override CategoryDisplayInfo GetCatergory(DepProperty propertyName)
        {
            propertyName.AssertParameterNotNull("propertyName");
            var propMetadata = GetPropertyMetadata(propertyName);

            // When the display mode is "A", every property goes to the empty-named category, and
            // the attributes are not read.
            var catName = Descriptor.DisplayMode == "A"
                ? ""
                : propMetadata.GetMetadataValue<PropertyDisplayInfoAttribute, string>(a => a.Category) ??
                  propMetadata.GetMetadataValue<CategoryAttribute, string>(c => c.Category) ??
                  "";

            CategoryDisplayInfo cat;
            if (_Categories.TryGetValue(catName, out cat))
            {
                return cat;
            }

            var propOwnerType = GetPropertyOwnerType(propertyName);

            //Try to find "category" metadata on the type that owns the property (because category metadata contains Name and Order info)
            var catInfoMedatada =
                ReflectionUtils.GetCustomAttributes<CategoryDisplayInfoAttribute>(propOwnerType)
                    .FirstOrDefault(a => a.CategoryName == catName);

            //Find "complex type category info" defined on complex ataype itself (not on class that owns property)
            var complexTypeCat =
                ReflectionUtils.GetCustomAttributes<ComplexTypeCategoryInfoAttribute>(propOwnerType)
                    .FirstOrDefault(a => a.CategoryName == catName);

            // The category is cached before it is filled in. Later lookups get this same instance
            // with the values set below.
            cat =
                _Categories[catName] = (new CategoryDisplayInfo
                {
                    CategoryName = catName,
                    IsBrowsable = true,
                });

            if (catInfoMedatada != null)
            {
                cat.DisplayName = catInfoMedatada.DisplayName;
                cat.CategoryDescription = catInfoMedatada.CategoryDescription;
                cat.OrderIndex = catInfoMedatada.OrderIndex;
                cat.StyleKey = catInfoMedatada.StyleKey;
                cat.TemplateKey = catInfoMedatada.TemplateKey;
            }
            else
            {
                cat.DisplayName = cat.CategoryName;
            }

            // Complex-type category info applies only to child adapters. When it applies, it
            // overrides the display name, order, style and visibility set above.
            if (complexTypeCat != null && ObjectAdapter.IsChildAdapter)
            {
                cat.DisplayName = complexTypeCat.AlternateName;
                cat.OrderIndex = complexTypeCat.OrderIndex;
                cat.StyleKey = complexTypeCat.StyleKey;
                cat.IsBrowsable = complexTypeCat.IsBrowsable;
            }

            return cat;
        }

        #endregion
    }
}
