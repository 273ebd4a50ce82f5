/*
 * Observable collection of ITypeAdapter instances that adds no members of its own.
 */
using System.Collections.ObjectModel;

namespace Obrivan.Controls.PropertyGrid
{
    public class TypeAdapterCollection : ObservableCollection<ITypeAdapter>
    {

    }
}
