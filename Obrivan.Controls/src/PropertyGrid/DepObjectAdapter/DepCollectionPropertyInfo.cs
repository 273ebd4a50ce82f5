/*
 * Adapts a dependency property whose value is a collection to the grid's collection-property
 * model. A null PropertyInfo is passed to the base, so the name, the type, the attributes and the
 * accessors all come from the DepProperty and the metadata it holds for the owner type. Values are
 * read and written through DepObject.GetValue and SetValue on the target object.
 */
using System.Collections;
using Obrivan.Metadata.PropertyGrid;
using System;
using System.Collections.Generic;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using Obrivan.Dependency;
using System.Windows;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
  public class DepCollectionPropertyInfo : ObjectCollectionPropertyInfo
  {
    private readonly IPropertyMetadataByType propertyMetadata;


    private DepProperty DepProperty { get; set; }


    public DepCollectionPropertyInfo(Type ownerType, DepProperty depProperty, ObjectCollectionTypeInfo typeInfo, bool isThis)
      : base(null, typeInfo, isThis)
    {
      ObjectExtensions.AssertParameterNotNull(depProperty, "depProperty");

      DepProperty = depProperty;
      // Metadata is resolved once, for the owner type given here, and every attribute lookup below
      // reads from this snapshot.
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
      // The target must be a DepObject, because any other object fails this cast when the delegate
      // runs.
      return (o, v) => ((DepObject)o).SetValue(DepProperty, v);
    }

    protected override Func<object, object> CreateGetter()
    {
      return o => ((DepObject)o).GetValue(DepProperty);
    }

    public override Type OwnerType
    {
      get
      {
        return IsThis
          ? null
          : DepProperty.OwnerType;
      }
    }
  }
}
