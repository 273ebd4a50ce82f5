/*
 * Adds to the reflection-based property description the settings a grid needs to show a
 * collection's items. Each value is read from a ListItemDisplayInfoAttribute on the property
 * first. When that gives nothing, it falls back to the item type info of the collection type or to
 * the same attribute on the property's type.
 */
using System.Collections;
using Obrivan.Metadata.PropertyGrid;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Reflection;
using Obrivan.Utils;
using System.Windows.Controls;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
  public class ObjectCollectionPropertyInfo : ObjectPropertyInfo, ICollectionObjectProperty
  {
    public ObjectCollectionTypeInfo CollectionType { get; set; }


    public ObjectCollectionPropertyInfo(PropertyInfo info, ObjectCollectionTypeInfo type, bool isThis)
      : base(info, type, isThis)
    {
      CollectionType = type;
    }


    #region ICollectionPropertyInfo Members

    public virtual object ItemStyleKey
    {
      get
      {
        // The fallback also applies when the attribute exists but its StyleKey is null, not only
        // when the attribute is missing; ItemTemplateKey below works the same way.
        return GetAttributeValue<object, ListItemDisplayInfoAttribute>(a => a.StyleKey, null) ??
               CollectionType.ListItemTypeInfo.StyleKey;
      }
    }

    public virtual object ItemTemplateKey
    {
      get
      {
        return GetAttributeValue<object, ListItemDisplayInfoAttribute>(a => a.TemplateKey, null) ??
               CollectionType.ListItemTypeInfo.TemplateKey;
      }
    }

    public virtual bool CloneListOnItemSet
    {
      // False whenever the property has no ListItemDisplayInfoAttribute.
      get { return GetAttributeValue<bool, ListItemDisplayInfoAttribute>(a => a.CloneListOnItemSet, false); }
    }


    public virtual Func<IEnumerable<object>, int, string> ItemDisplayName
    {
      get
      {
        var itemDisplayName = GetAttributeValue<Func<IEnumerable<object>, int, string>, ListItemDisplayInfoAttribute>(a => a.ItemDisplayName, null);
        if (itemDisplayName == null)
        {
          // Reads the attribute from the property's type, so a collection type can supply a naming
          // delegate that a property-level attribute overrides. The result is null if neither
          // source sets one.
          itemDisplayName = PropertyType.GetAttributeValue<Func<IEnumerable<object>, int, string>, ListItemDisplayInfoAttribute>(a => a.ItemDisplayName, null, true);
        }
        return itemDisplayName;
      }
    }
    #endregion
  }
}
