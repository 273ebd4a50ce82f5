/*
 * Resolves a category's name, display name, description, template and style keys, browsability and
 * order from an optional category display attribute and an optional complex-type category
 * attribute. Every property goes through GetAttributeValue. That method prefers the complex-type
 * attribute when it is present. It falls back to the display attribute when the complex value is
 * null or equals the default. With neither attribute it returns the default.
 */
using System;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
  public class ObjectCategoryInfo
  {
    private CategoryDisplayInfoAttribute Attribute { get; set; }

    private ComplexTypeCategoryInfoAttribute ComplexCateg { get; set; }

    public ObjectCategoryInfo(CategoryDisplayInfoAttribute attr)
      : this(attr, null)
    {
      
    }

    public ObjectCategoryInfo(CategoryDisplayInfoAttribute attr, ComplexTypeCategoryInfoAttribute complexCategs)
    {
      Attribute = attr;
      ComplexCateg = complexCategs;

    }
    
    public virtual string Name
    {
      get
      {
        // Name ignores DisplayName. When the complex attribute exists, its AlternateName (or its
        // CategoryName) is used instead.
        return GetAttributeValue(c => c.CategoryName, c => c.AlternateName ?? c.CategoryName, null);
      }
    }

    public virtual string DisplayName
    {
      get
      {
        return GetAttributeValue(c => c.DisplayName ?? c.CategoryName, c => c.AlternateName ?? c.CategoryName, null);
      }
    }

    /// <summary>
    /// With both attributes set, a complex value of null or equal to defaultValue is replaced by
    /// the display attribute's value. For example, OrderIndex with complex 0 and display 5 yields
    /// 5. A selector is null-checked only when it is about to be invoked.
    /// </summary>
    public T GetAttributeValue<T>(Func<CategoryDisplayInfoAttribute, T> categoryInfo, Func<ComplexTypeCategoryInfoAttribute, T> complexCategoeryInfo, T defaultValue)
    {
      if (ComplexCateg == null)
      {
        if (Attribute == null)
        {
          return defaultValue;
        }
        return categoryInfo.AssertParameterNotNull(nameof(categoryInfo)).Invoke(Attribute);
      }
      else
      {
        var value = complexCategoeryInfo.AssertParameterNotNull(nameof(complexCategoeryInfo)).Invoke(ComplexCateg);
        if((value == null || value.Equals(defaultValue)) && Attribute != null)
        {
          return categoryInfo.AssertParameterNotNull(nameof(categoryInfo)).Invoke(Attribute);
        }
        return value;
      }
    }

    public virtual string Description
    {
      get
      {
        // The complex selector returns null, so the description comes from the display attribute
        // if there is one, and is null otherwise.
        return GetAttributeValue(c => c.CategoryDescription, c => null, null);
      }
    }

    public virtual string TemplateKey
    {
      get
      {
        return GetAttributeValue(c => c.TemplateKey, c => null, null);
      }
    }

    public virtual string StyleKey
    {
      get
      {
        return GetAttributeValue(c => c.StyleKey, c => c.StyleKey, null);
      }
    }

    public virtual bool IsBrowsable
    {
      get
      {
        // The display selector is always true, so a category is hidden only when a complex
        // attribute exists with IsBrowsable false.
        return GetAttributeValue(c => true, c => c.IsBrowsable, true);
      }
    }

    public virtual int OrderIndex
    {
      get
      {
        return GetAttributeValue(c => c.OrderIndex, c => c.OrderIndex, 0);
      }
    }

  }

}
