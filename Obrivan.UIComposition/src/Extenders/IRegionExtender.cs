/*
 * Declares a region extender identified by a readable and writable Name.
 */
using System.Windows;
using Unity;
using System.Windows.Controls.Primitives;

namespace Obrivan.UIComposition.Extenders
{
    public interface IRegionExtender
    {
        string Name { get; set; }
    }
}
