/*
 * Observable collection of PropertyGridMode values that adds no members of its own.
 */
using System.Collections.ObjectModel;
using Obrivan.Core;
using Obrivan.Dependency;

namespace Obrivan.Controls.PropertyGrid
{
    public class PropertyGridModeCollection : ObservableCollection<PropertyGridMode>
    {

    }
}
