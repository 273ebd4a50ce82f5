/*
 * Describes a single dependency property for the property grid, taking display attributes from the
 * metadata the DepProperty holds for the owner type instead of from reflection. Values go through
 * the reflected CLR property when one was supplied and the property is not dynamic, and otherwise
 * through DepObject.GetValue and SetValue.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using System.Reflection;
using Obrivan.Dependency;
using Obrivan.Utils;
using Obrivan.Metadata.PropertyGrid;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
  public class DepPropertyInfo : ObjectPropertyInfo
  {
    private readonly IPropertyMetadataByType propertyMetadata;
    public DepProperty DepProperty { get; set; }

    public DepPropertyInfo(Type ownerType, DepProperty depProperty,
                           ObjectTypeInfo typeInfo, PropertyInfo pInfo , bool isThis)
      : base(pInfo, typeInfo, isThis)
    {
      ObjectExtensions.AssertParameterNotNull(depProperty, "depProperty");

      DepProperty = depProperty;
      propertyMetadata = depProperty.GetMetadataForType(ownerType);
    }

    protected override IEnumerable<T> GetCustomAttribute<T>()
    {
      return propertyMetadata.GetMetadata<T>(true);
    }

    protected override TValue GetAttributeValue<TValue, TAttribute>(Func<TAttribute, TValue> getter, TValue defaultValue)
    {
      return propertyMetadata.GetMetadataValue(getter, defaultValue, true);
    }

    public override Type PropertyType
    {
      get { return DepProperty.PropertyType; }
    }

    public override string PropertyName
    {
      get { return DepProperty.Name; }
    }

    protected override Action<object, object> CreateSetter()
    {
      if (UseStaticPropertyInfo)
      {
        return base.CreateSetter();
      }

      return (o, v) => ((DepObject)o).SetValue(DepProperty, v);
    }

    public bool UseStaticPropertyInfo
    {
      // Both checks matter: without a PropertyInfo, the base accessors for a non-IsThis property
      // would dereference null, and a dynamic property goes through the DepObject accessors even
      // when a PropertyInfo exists.
      get { return PropertyInfo!=null && !DepProperty.IsDynamic; }
    }

    protected override Func<object, object> CreateGetter()
    {
      if (UseStaticPropertyInfo)
      {
        return base.CreateGetter();
      }

      // This path is used for dynamic properties or when there is no reflected property, and the
      // target must be a DepObject.
      return o => ((DepObject)o).GetValue(DepProperty);
    }

    /// <summary>
    /// Gets the type that owns this property
    /// </summary>
    public override Type OwnerType
    {
      get
      {
        // Null for the entry that stands for the object itself; otherwise the DepProperty's owner,
        // not the reflected declaring type the base class would return.
        return IsThis
          ? null
          : DepProperty.OwnerType;
      }
    }
  }
}
