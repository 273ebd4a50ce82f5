/*
 * Manages the menu entry for a single-instance panel as one checkable item whose check mark
 * follows the panel's IsActive through its DataContext. On each perspective change, the
 * DataContext is pointed at the first panel information built from this option's element
 * definition.
 */
using System.Windows.Controls;
using Obrivan.UIComposition.Paneling;
using Obrivan.Utils;
using System.Linq;


using Microsoft.Practices.Composite.Events;
namespace Obrivan.UIComposition.Menus
{
    public class PanelMenuOptionManager : PanelMenuOptionManagerBase
    {
        public PanelMenuOptionManager(PanelMenuOptionDefinition panelDefinition) : base(panelDefinition)
        { }

        protected void SetDataContext(ItemsControl menuItem)
        {
            if (ContainerManager.UIPanelInformation == null) return;
            // When no match exists, the DataContext becomes null and the binding has no source;
            // when the list itself is null, the old context stays.
            var uiPanelInformation = ContainerManager.UIPanelInformation.FirstOrDefault(p => p.PanelInformation.Definition == Definition.UIElementDefinition);
            menuItem.AssertParameterNotNull("menuItem").DataContext = uiPanelInformation;
        }

        public override ItemsControl CreateMenuItem()
        {
            var item = new MenuItem { Header = Header, IsCheckable = true };
            item.SetBinding(MenuItem.IsCheckedProperty, ReflectionUtils.GetPropertyName((IPanelUIInformation p) => p.IsActive));
            return item;
        }

        protected override void OnPerspectiveChanged(object sender, PerspectiveEventArgs e)
        {
            base.OnPerspectiveChanged(sender, e);
            SetDataContext(MenuControl);
        }
    }
}
