/*
 * Declares an object that holds a readable and writable ExpanderProxy.
 */
using System.Windows.Controls;

namespace Obrivan.UIComposition.Paneling.Definitions
{
    public interface IExpandableObject
    {
        ExpanderProxy ExpanderProxy { get; set; }
    }
}
