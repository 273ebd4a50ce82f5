/*
 * Describes one property of a reflected object, or the object itself when IsThis is set, for the
 * property grid. Most display settings are read through GetAttributeValue, which takes the first
 * attribute of the requested type from GetCustomAttribute or else returns a default. Derived
 * classes override GetCustomAttribute to take attributes from another source. Type-level defaults
 * such as template, style, format and complexity come from the shared ObjectTypeInfo. Getter and
 * Setter build a new delegate through CreateGetter and CreateSetter on every access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Reflection;
using Obrivan.Utils;
using System.Windows.Controls;

using Obrivan.Metadata.PropertyGrid;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
  public class ObjectPropertyInfo : IPropertyInfo
  {
    #region state

    protected PropertyInfo PropertyInfo { get; set; }
    protected ObjectTypeInfo TypeInfo { get; set; }

    #endregion

    public ObjectPropertyInfo(PropertyInfo info, ObjectTypeInfo typeInfo, bool isThis)
    {
      PropertyInfo = info;
      TypeInfo = typeInfo;
      IsThis = isThis;
    }


    public bool IsComplex
    {
      // Both conditions must hold: the attribute may forbid complex display (it allows it by
      // default), and the type info must itself be complex.
      get { return GetAttributeValue<bool, PropertyDisplayInfoAttribute>(o => o.CanBeComplex, true) && TypeInfo.IsComplex; }
    }

    #region Attribute Access

    /// <summary>
    /// Override this, if the property info comes from a source, that can have its own attributes (like the dependency property system)
    /// </summary>
    protected virtual IEnumerable<T> GetCustomAttribute<T>()
    {
      // For the IsThis entry, attributes are read from the described type; otherwise they are read
      // from the property. Inherited attributes are included in both cases.
      return IsThis
        ? TypeInfo.Type.GetCustomAttributes(typeof(T), true) as T[]
        : PropertyInfo.GetCustomAttributes(typeof(T), true) as T[];
    }



    protected virtual TValue GetAttributeValue<TValue, TAttribute>(Func<TAttribute, TValue> getter, TValue defaultValue)
    {
      ObjectExtensions.AssertParameterNotNull(getter, "getter");

      var attribute = GetCustomAttribute<TAttribute>().FirstOrDefault();
      // A missing attribute equals default (null) and yields defaultValue. A present attribute
      // returns whatever the getter gives, even null, which is why several callers add a ??
      // fallback.
      return EqualityComparer<TAttribute>.Default.Equals(attribute, default(TAttribute)) ? defaultValue : getter(attribute);
    }

    #endregion

    #region IPropertyInfo

    public virtual string Name
    {
      get { return GetAttributeValue<string, DisplayNameAttribute>(a => a.DisplayName, null) ?? PropertyName; }
    }

    public virtual string PropertyName
    {
      get { return IsThis ? TypeInfo.DisplayName : PropertyInfo.Name; }
    }

    public virtual Func<object, bool> IsReadonly
    {
      get
      {
        var simpleR = GetAttributeValue<Func<object, bool>, CustomReadOnly>(a => a.IsReadOnly, null);
        if (simpleR != null) return simpleR;
        // A property without a setter counts as read-only unless a ReadOnlyAttribute says
        // otherwise. A CustomReadOnly delegate, checked first, takes precedence. The flag is
        // computed once, and the returned delegate ignores its argument.
        var isReadOnly = GetAttributeValue<bool, ReadOnlyAttribute>(a => a.IsReadOnly, Setter == null);
        return o => isReadOnly;
      }
    }

    public virtual bool IsBrowsable
    {
      get
      {
        // Indexed properties are always hidden, whatever their attributes say.
        if (PropertyInfo != null && PropertyInfo.GetIndexParameters().Any())
        {
          return false;
        }

        return GetAttributeValue<bool, BrowsableAttribute>(a => a.Browsable, true);
      }
    }

    public virtual Type PropertyType
    {
      get { return IsThis ? TypeInfo.Type : PropertyInfo.PropertyType; }
    }

    public virtual string Category
    {
      get
      {
        // The trailing ?? also turns an attribute whose Category is null into an empty string.
        return GetAttributeValue<string, CategoryAttribute>(a => a.Category, "") ?? "";
      }
    }

    public virtual object TemplateKey
    {
      get
      {
        object o = GetAttributeValue<string, PropertyDisplayInfoAttribute>(a => a.TemplateKey, null);
        o = o ?? TypeInfo.TemplateKey;

        // Last fallback: a non-enum property with a list source gets typeof(IEnumerable) as its
        // key. For example, a string property with a ListSourceAttribute and no template keys gets
        // typeof(IEnumerable), while an enum property stays null.
        if (o == null)
          if (!typeof (Enum).IsAssignableFrom(PropertyType))
            if (ListSourceAttribute != null)
              o = typeof (IEnumerable);

        return o;
      }
    }

    public virtual int OrderIndex
    {
      get { return GetAttributeValue<int, PropertyDisplayInfoAttribute>(a => a.OrderIndex, 0); }
    }

    public virtual object StyleKey
    {
      get { return GetAttributeValue<string, PropertyDisplayInfoAttribute>(a => a.StyleKey, null) ?? TypeInfo.StyleKey; }
    }

    public string ListSourceDependencies
    {
      get { return GetAttributeValue<string, ListSourceAttribute>(a => a.DependentProperties, null); }
    }

    public virtual ListSourceAttribute ListSourceAttribute
    {
      get
      {
        var att = GetCustomAttribute<ListSourceAttribute>().FirstOrDefault();
        if (att == null && typeof (Enum).IsAssignableFrom(PropertyType))
        {
          // An enum property without an explicit list source gets one built from its enum type.
          att = new EnumListSourceAttribute(PropertyType);
        }

        return att;
      }
    }

    public Func<object, bool> IsResettable
    {
      get
      {
        var simpleR = GetAttributeValue<Func<object, bool>, CustomResettable>(a => a.IsResettable, null);
        if (simpleR != null) return simpleR;
        // Without a CustomResettable delegate, the property is resettable unless
        // PropertyDisplayInfoAttribute sets IsResettable to false.
        var defaultValue = GetAttributeValue<bool, PropertyDisplayInfoAttribute>(a => a.IsResettable, true);
        return o => defaultValue;
      }
    }
    #endregion



    /// <summary>
    /// Implement this in derived classes to provide the correct accessors for an object in funcional or delegate representation
    /// </summary>
    protected virtual Func<object, object> CreateGetter()
    {
      if (IsThis)
      {
        return o => o;
      }
      // For properties reflected from a generic type definition, a GenericPropertyGetter is used
      // instead of BuildGetter.
      if (!PropertyInfo.ReflectedType.IsGenericTypeDefinition)
      {
        return PropertyInfo.BuildGetter();
      }

      return new GenericPropertyGetter(PropertyInfo).GetValue;
    }

    /// <summary>
    /// Implement this in derived classes to provide the correct accessors for an object in funcional or delegate representation
    /// </summary>
    protected virtual Action<object, object> CreateSetter()
    {
      if (IsThis)
      {
        // A null setter makes IsReadonly treat the property as read-only by default. This covers
        // the IsThis entry and generic type definitions.
        return null;
      }
        if (!PropertyInfo.ReflectedType.IsGenericTypeDefinition)
      {
        return PropertyInfo.BuildSetter(false);
      }

      return null;
    }

    public virtual string Description
    {
      get { return GetAttributeValue<string, DescriptionAttribute>(a => a.Description, null); }
    }

    public string Format
    {
      get { return GetAttributeValue<string, PropertyDisplayInfoAttribute>(a => a.Format, null) ?? TypeInfo.Format; }
    }

    public virtual Func<IList, IList> CreateListClone()
    {
      // ListItemDisplayInfoAttribute.ListType can replace PropertyType as the type checked for
      // ICloneable. Any list type that is not ICloneable throws NotImplementedException.
      var listType = GetAttributeValue<Type, ListItemDisplayInfoAttribute>(a => a.ListType, PropertyType);
      if (typeof(ICloneable).IsAssignableFrom(listType))
      {
        return l => (IList)((ICloneable)l).Clone();
      }
      throw new NotImplementedException();
    }

    public object MinValue
    {
      get { return GetAttributeValue<object, PropertyRangeInfoAttribute>(a => a.Min, null); }
    }

    public object MaxValue
    {
      get { return GetAttributeValue<object, PropertyRangeInfoAttribute>(a => a.Max, null); }
    }

    #region ICustomPropertyInfo
    public Func<object, object> Getter
    {
      get
      {
        // Each access calls CreateGetter again, so a new delegate is built every time.
        return CreateGetter();
      }
    }

    public Action<object, object> Setter
    {
      get { return CreateSetter(); }
    }

    public bool CloneObjectOnSet
    {
      get { return TypeInfo.CloneOnSet; }
    }

    public bool ComplexTypeHasValue
    {
      get { return TypeInfo.HasValue; }
    }



    public Dictionary<Type, CustomPropertyFormatInfo> CustomPropertyFormats
    {
      get
      {
        // Attributes are grouped by their target type, and only the first of each group is kept.
        // For example, two attributes for typeof(int) give one entry holding the first attribute's
        // format, style and template keys.
        return
          GetCustomAttribute<PropertyTypeDisplayInfoAttribute>()
            .GroupBy(p => p.Type)
            .Select(g => g)                        // needed for strong typing
            .ToDictionary(g => g.Key,
                          g => g.Select(a => new CustomPropertyFormatInfo
                                               {
                                                 Format = a.Format,
                                                 StyleKey = a.StyleKey,
                                                 TemplateKey = a.TemplateKey
                                               }).FirstOrDefault());
      }
    }

    public Dictionary<string, Func<object, object, object>> CustomContsructors
    {
      get { return TypeInfo.CreateCustomConstructors(); }
    }

    ///<summary>
    /// Whether the current PropertyInfo was created for the type itself
    ///</summary>
    public bool IsThis { get; private set; }


    /// <summary>
    /// A delegate, that is checked to determine whether the property is displayed, or not
    ///<para>
    /// If you check the input object e.g in 'IsVisible = o => ((IMyClass)o).IsVisible '
    /// then have in mind that the input can be null!
    /// </para>
    /// </summary>
    public Func<object, bool> IsVisible
    {
      // by default, all props are visible
      get { return GetAttributeValue<Func<object, bool>, CustomVisibility> (a => a.IsVisible, _=> true); }
    }

    #endregion




    public bool IsSingleElementProperty
    {
      get { return GetAttributeValue<bool, SingleElementProperty> (a=>a.IsSingleElementProperty, false); }
    }



    /// <summary>
    /// Gets the type that owns this property
    /// </summary>
    public virtual Type OwnerType
    {
      get
      {
        // The IsThis entry has no owner, so this returns null.
        return IsThis
          ? null
          : PropertyInfo.DeclaringType;
      }
    }


    /// <summary>
    /// Gets the value equality comparer that is used to compare for changes on this property's value
    /// </summary>
    public IEqualityComparer ValueEqualityComparer
    {
      get
      {
        // A TypeDisplayInfoAttribute on the property's type can name a comparer type. It is
        // created with its parameterless constructor and must implement IEqualityComparer.
        var comparerType = PropertyType.GetAttributeValue<Type, TypeDisplayInfoAttribute>(a => a.EqualityComparer, null, true);
        if (comparerType != null)
        {
          return Activator.CreateInstance(comparerType).SafeCast<IEqualityComparer>("EqualityComparer must implement IEqualityComparer");
        }

        // use default from comparer
        Type genericComparerType = typeof(EqualityComparer<>).MakeGenericType(PropertyType);
        // The property type is only known at run time, so EqualityComparer<T>.Default is fetched
        // by reflection. That comparer also implements the non-generic IEqualityComparer, so the
        // cast succeeds.
        return (IEqualityComparer) genericComparerType.GetProperty("Default").GetValue(null, null);
      }
    }
  }
}
