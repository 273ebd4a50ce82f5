using System.Collections.ObjectModel;
using Obrivan.Core;
using Obrivan.Dependency;
using Obrivan.Dependency.Core;

namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// Observable collection of PropertyGridMode entries.
    /// </summary>
    public class PropertyGridModeCollection : ObservableCollection<PropertyGridMode>
    {

    }
}
