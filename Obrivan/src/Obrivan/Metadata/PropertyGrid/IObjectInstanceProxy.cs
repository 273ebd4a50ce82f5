using System;
using System.Collections.Generic;

namespace Obrivan.Metadata.PropertyGrid
{
    /// <summary>
    /// Stands for several objects edited together.
    /// </summary>
    public interface IObjectInstanceProxy
    {
        IEnumerable<object> Objects { get; }
    }

    /// <summary>
    /// Computes the display name of a list item, given the lists and the item index.
    /// </summary>
    public interface IItemDisplayNameClass
    {
        string GetItemDisplayName(IEnumerable<object> lists, int index);
    }
}
