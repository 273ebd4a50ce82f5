/*
 * Builds a property-grid descriptor from an IPropertyInfo. It copies the name, type, accessors,
 * display settings, bounds and list-source details into settable members. CreateItemAdapter pairs
 * the descriptor with an ObjectPropertyAdapter for a given object adapter. With a null info only
 * the value comparer is set, and every other member keeps its default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using Obrivan.Utils;
using Obrivan.Metadata.PropertyGrid;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
  public class ObjectPropertyDescriptor : ObjectDescriptorBase
  {

    public HashSet<string> ListSourceDependencies { get; set; }

    public Type Type { get; set; }
    public Func<object, object> Getter { get; set; }
    public Action<object, object> Setter { get; set; }

    public Func<IObjectAdapter, IEnumerable> AvailableValues { get; set; }

    public Func<object, bool> IsReadOnly { get; set; }

    public Func<object, bool> IsVisible { get; set; }

    public ObjectPropertyDescriptor(IPropertyInfo info, string displayMode)
    {
      // Set first so a descriptor built from null info still compares values; a non-null info
      // replaces it with its own comparer below.
      ValueEqualityComparer = EqualityComparer<object>.Default;
      if(info != null)
      {
        Name = info.Name;
        Type = info.PropertyType;
        PropertyName = info.PropertyName;
        OwnerType = info.OwnerType;
        Getter = info.Getter;
        Setter = info.Setter;
        TemplateKey = info.TemplateKey;
        StyleKey = info.StyleKey;
        DisplayMode = displayMode;
        Description = info.Description;
        IsResettable = info.IsResettable;
        IsSingleElementProperty = info.IsSingleElementProperty;
        // A missing bound becomes negative or positive infinity. A present bound is converted to
        // double, so an int 10 becomes 10.0. A value that cannot be converted makes
        // Convert.ChangeType throw.
        MinValue = Convert.ChangeType(info.MinValue ?? double.NegativeInfinity, typeof(double));
        MaxValue = Convert.ChangeType(info.MaxValue ?? double.PositiveInfinity, typeof(double));
        var listProp = info.ListSourceAttribute;
        // AllowEditBrowse is read from the list-source attribute, with true supplied for the case
        // where the attribute is absent.
        AllowBrowse = listProp.IfNotNull(a => a.AllowEditBrowse, true);
        if (info.ListSourceDependencies != null)
        {
          // The comma-separated names are split and trimmed into a set, so "A, B ,A" becomes {A,
          // B}. A null string leaves the set null.
          var deps = info.ListSourceDependencies.Split(',');
          ListSourceDependencies = new HashSet<string>(deps.Select(v => v.Trim()));
        }
        if (listProp != null)
        {
          AvailableValues = listProp.GetValues;
        }
        else
        {
          // Without a list source this returns an empty sequence rather than null, so callers can
          // enumerate it directly.
          AvailableValues = o => Enumerable.Empty<object>();
        }
        IsReadOnly = info.IsReadonly;
        IsVisible = info.IsVisible;
        Format = info.Format;
        ValueEqualityComparer = info.ValueEqualityComparer;
      }
    }

    protected override ObjectItemAdapterBase CreateItemAdapter(ObjectAdapter objectAdapter)
    {
      return new ObjectPropertyAdapter(objectAdapter, this);
    }

    public string Description { get; set; }

    public string Format { get; set; }

    public Func<object, bool> IsResettable { get; set; }

    public string PropertyName { get; set; }

    public object MinValue { get; set; }

    public object MaxValue { get; set; }

    /// <summary>
    /// The constructor does not set Category or OrderIndex; they keep their defaults until
    /// assigned.
    /// </summary>
    public string Category { get; set; }

    public int OrderIndex { get; set; }
    public bool IsSingleElementProperty { get; set; }


    public Type OwnerType { get; set; }
    public bool AllowBrowse { get; set; }

    public IEqualityComparer ValueEqualityComparer { get; set; }
  }

}
