using Microsoft.Practices.Composite.Regions;
using System.Windows;
using Microsoft.Practices.Unity;
using System.Windows.Controls.Primitives;
using Microsoft.Practices.Composite.Presentation.Regions;

namespace Obrivan.UIComposition.Extenders
{
    public interface IRegionExtender
    {
        /// <summary>
        /// A settable name is all the interface requires of an extender.
        /// </summary>
        string Name { get; set; }
    }
}
