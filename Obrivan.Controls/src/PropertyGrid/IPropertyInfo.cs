using System;
using System.Collections;
using System.Collections.Generic;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using Obrivan.Metadata.PropertyGrid;

namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// What the grid knows about one property (or, with IsThis, about the object's own type): how
    /// it is shown, grouped, edited and read.
    /// </summary>
    public interface IPropertyInfo
    {
        string Name { get; }

        string PropertyName { get; }

        Type PropertyType { get; }

        Type OwnerType { get; }

        string Category { get; }

        string Description { get; }

        string Format { get; }

        int OrderIndex { get; }

        object TemplateKey { get; }

        object StyleKey { get; }

        bool IsBrowsable { get; }

        bool IsComplex { get; }

        bool IsSingleElementProperty { get; }

        Func<object, bool> IsReadonly { get; }

        Func<object, bool> IsResettable { get; }

        Func<object, bool> IsVisible { get; }

        Func<object, object> Getter { get; }

        Action<object, object> Setter { get; }

        bool CloneObjectOnSet { get; }

        bool ComplexTypeHasValue { get; }

        ListSourceAttribute ListSourceAttribute { get; }

        /// <summary>
        /// Comma separated names of the properties the list source depends on; null when none.
        /// </summary>
        string ListSourceDependencies { get; }

        object MinValue { get; }

        object MaxValue { get; }

        IEqualityComparer ValueEqualityComparer { get; }

        Dictionary<Type, CustomPropertyFormatInfo> CustomPropertyFormats { get; }

        Dictionary<string, Func<object, object, object>> CustomContsructors { get; }
    }
}
