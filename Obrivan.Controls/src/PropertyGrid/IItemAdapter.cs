using System.Collections.Generic;
using System.ComponentModel;

namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// One row of the grid (a property, a category, a list item ...) and the rows below it.
    /// </summary>
    public interface IItemAdapter : INotifyPropertyChanged
    {
        IEnumerable<IItemAdapter> Children { get; }

        /// <summary>
        /// Key of the row's template in the mode's PropertyTemplates; null for the type-based
        /// lookup.
        /// </summary>
        object TemplateKey { get; }
    }
}
