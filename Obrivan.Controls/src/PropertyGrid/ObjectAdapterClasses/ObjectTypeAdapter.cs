/*
 * Builds the descriptor tree that a property grid shows for a set of objects. GetObjectDescriptors
 * reduces the objects to one shared type with GetCommonType. CreateMainDescriptor then asks
 * GetTypeDescriptors for that type's descriptors, which are built by reflection either as a flat
 * alphabetical list or grouped into categories, and are cached per type, sub-object flag and
 * display mode. Each reflected property becomes a list, complex or simple descriptor through
 * virtual factory methods. The command, visibility and favourites managers are created lazily on
 * first use through virtual Create methods and kept for the life of the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Obrivan.Core;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectTypeAdapter : ITypeAdapter
    {
        ObjectPropertyCommandManager commandManager;
        IObjectPropertyVisibilityManager visibilityManager;
        ObjectFavouritePropertiesManager favouritePropertiesManager;

        /// <summary>
        /// Descriptor lists keyed by GetCacheKey. Entries are never removed, so the same list
        /// instances are returned for every later request with the same type, sub-object flag and
        /// display mode.
        /// </summary>
        Dictionary<string, IEnumerable<IItemDescriptor>> descriptorCache = new Dictionary<string, IEnumerable<IItemDescriptor>>();

        /// <summary>
        /// Root entry point: there is no parent adapter and the result is not a child adapter.
        /// </summary>
        public virtual IObjectAdapter GetAdapter(IEnumerable<object> objs)
        {
            return GetAdapter(null, objs, false);
        }

        /// <summary>
        /// The common type is computed from objs here. The lazily created command and favourites
        /// managers are passed in, so every adapter built by this instance gets the same two
        /// manager instances.
        /// </summary>
        public virtual IObjectAdapter GetAdapter(IObjectAdapter parentAdapter, IEnumerable<Object> objs, bool isChildAdapter)
        {
            return new ObjectAdapter(parentAdapter, objs, this, isChildAdapter, CommandManager, GetCommonType(objs),
                                     FavouritePropertiesManager);
        }

        /// <summary>
        /// Collection types get ObjectCollectionTypeInfo, and GetPropertyInfo casts the result to
        /// that class, so an override must keep returning it whenever IsCollectionType is true.
        /// </summary>
        public virtual ObjectTypeInfo GetTypeInfo(Type type)
        {
            if (IsCollectionType(type)) return new ObjectCollectionTypeInfo(type);
            return new ObjectTypeInfo(type);
        }

        protected bool IsCollectionType(Type type)
        {
            // String implements IEnumerable but is excluded, so string values are treated as
            // single values rather than collections.
            if (type == typeof(string)) return false;
            // Any other IEnumerable, including arrays and dictionaries, counts as a collection.
            return (typeof(IEnumerable).IsAssignableFrom(type));
        }

        protected bool IsCollectionProperty(PropertyInfo info)
        {
            return IsCollectionType(info.PropertyType);
        }

        protected virtual IPropertyInfo GetPropertyInfo(PropertyInfo info)
        {
            ObjectExtensions.AssertParameterNotNull(info, "info");

            // The collection check comes first, so a collection property never gets a plain
            // ObjectPropertyInfo.
            if (IsCollectionProperty(info))
            {
                return new ObjectCollectionPropertyInfo(info,
                                                        (ObjectCollectionTypeInfo)GetTypeInfo(info.PropertyType), false);
            }
            return new ObjectPropertyInfo(info, GetTypeInfo(info.PropertyType), false);

        }

        /// <summary>
        /// Created on first read through the virtual CreateCommandManager and reused afterwards.
        /// </summary>
        protected ObjectPropertyCommandManager CommandManager
        {
            get { return commandManager ?? (commandManager = CreateCommandManager()); }
        }

        protected virtual ObjectPropertyCommandManager CreateCommandManager()
        {
            return new ObjectPropertyCommandManager();
        }

        protected virtual ObjectDescriptorBase CreateComplexPropertyDescriptor(IPropertyInfo info, string displayMode)
        {
            return new ObjectComplexPropertyDesciptor(info, displayMode);
        }

        protected virtual ObjectDescriptorBase CreateSimplePropertyDescriptor(IPropertyInfo info, string displayMode)
        {
            return new ObjectPropertyDescriptor(info, displayMode);
        }

        protected virtual ObjectListPropertyDescriptor CreateListPropertyDescriptor(ICollectionObjectProperty info, string displayMode)
        {
            return new ObjectListPropertyDescriptor(info, displayMode);
        }

        protected virtual ObjectDescriptorBase CreatePropertyDescriptor(IPropertyInfo info, string displayMode)
        {
            ObjectExtensions.AssertParameterNotNull(info, "info");

            // Checked before IsComplex, so a collection property that is also complex still gets a
            // list descriptor.
            var collectionInfo = info as ICollectionObjectProperty;
            if (collectionInfo != null)
                return CreateListPropertyDescriptor(collectionInfo, displayMode);
            if (info.IsComplex)
                return CreateComplexPropertyDescriptor(info, displayMode);

            return CreateSimplePropertyDescriptor(info, displayMode);
        }

        protected virtual ObjectDescriptorBase CreateCategoryDescriptor(string name, ObjectCategoryInfo cInfo,
                                                                        IEnumerable<ObjectDescriptorBase> children)
        {
            // The display name from the category info wins over the grouping name, and a null
            // result becomes an empty string. Example: key "Layout" with DisplayName "Layout &
            // Size" gives "Layout & Size", while no info and a null key give "". Only children
            // that are IItemDescriptor are kept.
            return
                new ObjectCategoryDescriptor
                    {
                        Name = (cInfo != null ? cInfo.DisplayName : name) ?? "",
                        IsExpanded = true,
                        StyleKey = cInfo == null ? null : cInfo.StyleKey,
                        TemplateKey = cInfo == null ? null : cInfo.TemplateKey,
                        Children = children.OfType<IItemDescriptor>().ToArray()
                    };
        }

        protected virtual IEnumerable<ObjectCategoryInfo> GetCategoryInfo(Type type, bool isSubObject)
        {
            ObjectExtensions.AssertParameterNotNull(type, "type");
            // Inherited attributes are included because the inherit argument is true.
            var cAttrs = type.GetCustomAttributes(typeof(CategoryDisplayInfoAttribute), true) as CategoryDisplayInfoAttribute[];
            // For sub-objects, ComplexTypeCategoryInfoAttribute entries are merged in by
            // CategoryName. Each display attribute is paired with the last complex attribute of
            // the same name, or with none. Each complex attribute with no matching display
            // attribute is then added with a null display attribute. Example: display attributes A
            // and B with complex attributes B and C give (A, none), (B, B) and (none, C).
            if (isSubObject)
            {
                var result = cAttrs.
                    GroupJoin(
                        ReflectionUtils.GetCustomAttributes<ComplexTypeCategoryInfoAttribute>(type), attr => attr.CategoryName,
                        ccAttrs => ccAttrs.CategoryName,
                        (attr, ccAttrs) => new ObjectCategoryInfo(attr, ccAttrs.LastOrDefault())
                    ).
                    Union(
                        ReflectionUtils.GetCustomAttributes<ComplexTypeCategoryInfoAttribute>(type).
                            GroupJoin(cAttrs, ccAttrs => ccAttrs.CategoryName, attr => attr.CategoryName, (ccAttrs, attrs) => new { ccAttrs, attrs }).
                            Where(a => !a.attrs.Any()).
                            Select(a => new ObjectCategoryInfo(a.attrs.LastOrDefault(), a.ccAttrs))
                    ).ToList();
                // Materialized so that later enumeration does not repeat the reflection and joins.
                return result;
            }
            // Top-level objects use only the display attributes. The sequence is lazy.
            return cAttrs.Select(attr => new ObjectCategoryInfo(attr));
        }

        public virtual IEnumerable<IItemDescriptor> GetTypeDescriptorsAlphabetic(Type type, bool isSubObject,
                                                                                    string displayMode)
        {
            // Every browsable property is listed flat and sorted by Name with the default string
            // comparer. The list is materialized so that the cached result is not rebuilt on each
            // enumeration.
            return
                this.GetPropertyInfoForType(type)
                    .OrderBy(pa => pa.Name)
                    .Select(pa => CreatePropertyDescriptor(pa, displayMode))
                    .Cast<IItemDescriptor>()
                    .ToList();
        }

        protected virtual IEnumerable<IPropertyInfo> GetPropertyInfoForType(Type type)
        {
            // A type whose TypeDisplayInfoAttribute has EmptyType set to true shows no properties
            // at all.
            if(type.GetAttributeValue((TypeDisplayInfoAttribute a)=>a.EmptyType, false, false)) return Enumerable.Empty<IPropertyInfo>();
            // Without binding flags this returns public properties only, both instance and static.
            var properties = type.GetProperties();
            // Each property's info is built and then filtered by its own IsBrowsable. The sequence
            // is lazy and is re-evaluated every time it is enumerated.
            return properties.Select(p => new {p, pa = this.GetPropertyInfo(p)}).Where(a => a.pa.IsBrowsable).Select(a => a.pa);
        }

        public virtual IEnumerable<IItemDescriptor> GetTypeDescriptorsCategory(Type type, bool isSubObject, string displayMode)
        {
            // Properties are grouped by Category, and each group is joined to the category infos
            // by name, with null names on either side matched as "". Only the first matching info
            // is used. A group whose info is not browsable is dropped, while a group with no info
            // is kept with order index 0. OrderBy is stable, so groups with equal index keep their
            // first-appearance order. Declared categories that no property uses produce nothing.
            // Inside each category, properties are sorted by OrderIndex.
            return
                (from g in
                    this.GetPropertyInfoForType(type)
                        .GroupBy(pa => pa.Category)
                        .GroupJoin(this.GetCategoryInfo(type, isSubObject), g => g.Key ?? "", cInfo => cInfo.Name ?? "",
                                   (g, j) => new { g, j })
                        .Select(a => new { a, cInfo = a.j.FirstOrDefault() })
                        .Where(a => a.cInfo == null || a.cInfo.IsBrowsable)
                        .OrderBy(a => a.cInfo == null ? 0 : a.cInfo.OrderIndex)
                select
                    CreateCategoryDescriptor(g.a.g.Key, g.cInfo,
                                             (from p in g.a.g.OrderBy(p => p.OrderIndex)
                                              select CreatePropertyDescriptor(p, displayMode)).ToArray()))
                    .Cast<IItemDescriptor>()
                    .ToList();

        }

        /// <summary>
        /// Concatenates the full name, "True" or "False", and the display mode, where a null mode
        /// adds nothing. Example: type My.Point, false and "Alphabetic" give
        /// "My.PointFalseAlphabetic".
        /// </summary>
        public string GetCacheKey(Type type, bool isSubObject, string displayMode)
            {
            return type.FullName + isSubObject + displayMode;
        }

        public virtual IEnumerable<IItemDescriptor> GetTypeDescriptors(IEnumerable<Type> types, bool isSubObject, string displayMode)
        {
            // The types are collapsed to one shared type first, so the descriptors and the cache
            // entry depend only on that type.
            var type = GetCommonType(types);
            return GetTypeDescriptors(type, isSubObject, displayMode);
        }

        public virtual IEnumerable<IItemDescriptor> GetTypeDescriptors(Type type, bool isSubObject, string displayMode)
        {
            var key = GetCacheKey(type, isSubObject, displayMode);

            IEnumerable<IItemDescriptor> descriptors;
            if (!descriptorCache.TryGetValue(key, out descriptors))
            {
                // A mode starting with "A" (case-sensitive) selects the flat alphabetical list. A
                // null mode or any other mode selects the category layout.
                if (displayMode != null && displayMode.StartsWith("A"))
                    descriptors = GetTypeDescriptorsAlphabetic(type, isSubObject, displayMode);
                else
                    descriptors = GetTypeDescriptorsCategory(type, isSubObject, displayMode);
                // Stored before returning, so the next call with the same key skips reflection.
                descriptorCache[key] = descriptors;
            }
            return descriptors;
        }

        public virtual Type GetCommonType(IEnumerable<object> objs)
        {
            // A null object is counted as Object, which pulls the common type toward Object.
            return GetCommonType(from o in objs select (o == null ? typeof(Object) : o.GetType()));
        }

        protected virtual Type GetCommonType(IEnumerable<Type> types)
        {
            // Stays null when types is empty.
            Type commonType = null;
            // Each type becomes its GetBaseTypes(true) sequence, and the first entry of the first
            // sequence seeds the result.
            foreach (var baseTypes in from t in types select t.GetBaseTypes(true))
            {
                if (commonType == null)
                    commonType = baseTypes.First();
                else
                {
                    bool gotIt = false;
                    // Walks the current result's own sequence in order, skipping open generic
                    // types. It keeps the first entry that also occurs in the next type's
                    // sequence. If nothing matches, the result is left unchanged.
                    foreach (var cot in commonType.GetBaseTypes(true))
                    {
                        if (cot.IsGenericTypeDefinition || cot.ContainsGenericParameters)
                            continue;
                        foreach (var bts in baseTypes)
                        {
                            if (cot == bts)
                            {
                                commonType = bts;
                                gotIt = true;
                                break;
                            }
                        }
                        if (gotIt)
                            break;
                    }
                }
                // Once Object is reached, no narrower common type is possible, so the remaining
                // types are not examined.
                if (commonType == typeof(Object)) break;
            }
            return commonType;
        }

        /// <summary>
        /// The base class always enables favourites. Returning false drops the favourites group and
        /// changes the main category's style key.
        /// </summary>
        protected virtual bool EnableFavourites { get { return true; } }

        public virtual IItemDescriptor GetObjectDescriptors(IEnumerable<object> objs, string displayMode)
        {
            // With no objects, or only nulls, the root is named "ROOT" and holds just the header.
            // Any() enumerates objs here, and GetCommonType enumerates it again.
            if (objs == null || !objs.Any(o => o != null))
                return new ObjectCategoryDescriptor { Name = "ROOT", StyleKey = "RootCategory", Children = new IItemDescriptor[] { CreateHeaderDescriptor() } };
            var commonType = GetCommonType(objs);

            var mainDescriptor = CreateMainDescriptor(commonType, displayMode);
            
            // The root holds the header and then either the main descriptor alone or a
            // "MainCategory" group. That group contains a favourites wrapper built over the main
            // descriptor, followed by the main descriptor itself.
            return new ObjectCategoryDescriptor
            {
                Name = "",
                StyleKey = "RootCategory",
                Children = new IItemDescriptor[] 
                {
                    CreateHeaderDescriptor(),
                    (TypeSupportsFavourites(commonType, displayMode)?
                        new ObjectCategoryDescriptor{StyleKey="MainCategory",Children=new IItemDescriptor[]
                                              {
                                                  new FavouriteCategoryWrapperDescriptor(mainDescriptor),mainDescriptor }}
                        :mainDescriptor)
                }
            };
        }

        protected virtual bool TypeSupportsFavourites(Type commonType, string displayMode)
        {
            if (!EnableFavourites) return false;
            var ti = GetTypeInfo(commonType);
            // Collections displayed as a root list do not get the favourites group.
            if (ti is ObjectCollectionTypeInfo && ((ObjectCollectionTypeInfo) ti).DisplayRootCollection) return false;
            return true;
        }

        protected virtual ObjectDescriptorBase CreateMainDescriptor(Type commonType, string displayMode)
        {
            ObjectTypeInfo ti = GetTypeInfo(commonType);
            IEnumerable<IItemDescriptor> innerDescriptors;
            string styleKey;
            // When the root type is a collection displayed as such, a list descriptor for the
            // collection itself comes first. It is built from a property info with a null
            // PropertyInfo and the flag set to true, and the collection type's own properties
            // follow it.
            if (ti is ObjectCollectionTypeInfo && ((ObjectCollectionTypeInfo) ti).DisplayRootCollection)
            {
                innerDescriptors = new IItemDescriptor[]{CreateListPropertyDescriptor(new ObjectCollectionPropertyInfo(null, (ObjectCollectionTypeInfo)ti, true), displayMode)}
                    .Concat(GetTypeDescriptors(commonType, false, displayMode));
                styleKey = "MainCategory";
            }
            else
            {
                innerDescriptors = GetTypeDescriptors(commonType, false, displayMode);
                // In the base class, EnableFavourites being true also makes TypeSupportsFavourites
                // true here. The main category is therefore the one placed under the favourites
                // group, and it takes the "NoValuePropDescriptor" style.
                styleKey = EnableFavourites ? "NoValuePropDescriptor" : "MainCategory";
            }
            return new ObjectCategoryDescriptor
            {
                Name = "",
                StyleKey = styleKey,
                IsExpanded = true,
                Children = innerDescriptors
            };
        }

        protected virtual ObjectHeaderDescriptor CreateHeaderDescriptor()
        {
            return new ObjectHeaderDescriptor();
        }

        public int GetLevelOfSupport(IEnumerable<object> obj)
        {
            // Null objects map to void here, unlike GetCommonType, which maps them to Object.
            return GetLevelOfSupport(from a in obj select (a != null ? a.GetType() : typeof(void)));
        }

        public virtual int GetLevelOfSupport(IEnumerable<System.Type> obj)
        {
            // The base adapter returns 1 whatever types are passed.
            return 1;
        }

        /// <summary>
        /// Created on first read through CreateVisibilityManager and then kept.
        /// GetDynamicVisibility and GetDynamicIsReadOnly both go through it.
        /// </summary>
        protected IObjectPropertyVisibilityManager VisibilityManager
        {
            get
            {
                return visibilityManager ?? (visibilityManager = CreateVisibilityManager());
            }
        }

        protected virtual IObjectPropertyVisibilityManager CreateVisibilityManager()
        {
            return new DefaultPropertyVisibilityManager();
        }

        protected virtual ObjectFavouritePropertiesManager CreateFavouritePropertiesManager()
        {
            return new ObjectFavouritePropertiesManager();
        }

        /// <summary>
        /// Same lazy pattern. The instance is passed to every ObjectAdapter that GetAdapter
        /// creates.
        /// </summary>
        protected ObjectFavouritePropertiesManager FavouritePropertiesManager
        {
            get { return favouritePropertiesManager ?? (favouritePropertiesManager = CreateFavouritePropertiesManager()); }
        }

        /// <summary>
        /// Decided per item adapter by the visibility manager. This is separate from the
        /// IsBrowsable filter applied when descriptors are built.
        /// </summary>
        public virtual bool GetDynamicVisibility(ObjectItemAdapterBase adapter)
        {
            return VisibilityManager.GetVisibility(adapter);
        }

        public virtual bool GetDynamicIsReadOnly(ObjectItemAdapterBase adapter)
        {
            return VisibilityManager.GetIsReadOnly(adapter);
        }


        public PropertyGridMode ParentMode { get; set; }
    }
}
