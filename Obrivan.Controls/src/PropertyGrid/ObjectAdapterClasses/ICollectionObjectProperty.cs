using System;
using System.Collections.Generic;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// A collection-valued property: how its items are shown and whether setting an item copies the
    /// list.
    /// </summary>
    public interface ICollectionObjectProperty : IPropertyInfo
    {
        object ItemStyleKey { get; }

        object ItemTemplateKey { get; }

        bool CloneListOnItemSet { get; }

        /// <summary>
        /// Names the item at an index of the list; null for the default naming.
        /// </summary>
        Func<IEnumerable<object>, int, string> ItemDisplayName { get; }
    }
}
