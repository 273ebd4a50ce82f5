/*
 * Manages the menu entry for a panel type that can have several open instances, turning the entry
 * into a submenu with one checkable item per enabled instance. After Attach, the panel container
 * manager's creation and removal events, the perspective change handler and Invalidate each
 * rebuild the submenu through UpdateMenuItems. That method also hides the entry when no items
 * remain.
 */
using System.Windows.Controls;
using Obrivan.UIComposition.Paneling;
using System;
using Obrivan.Utils;
using System.Linq;
using Unity;


using Microsoft.Practices.Composite.Events;
namespace Obrivan.UIComposition.Menus
{
    public class MultipanelMenuOptionManager : PanelMenuOptionManagerBase
    {
        public new PanelMenuOptionDefinition Definition
        {
            get { return base.Definition; }
        }
        public MultipanelMenuOptionManager(PanelMenuOptionDefinition panelDefinition) : base(panelDefinition)
        {
        }

        public void UpdateMenuItems()
        {
            // The list is cleared first, so when no panel information exists the submenu stays
            // empty.
            MenuControl.Items.Clear();
            if (ContainerManager.UIPanelInformation == null) 
                return;

            // Keeps only enabled instances created from this option's element definition, and each
            // of them becomes one submenu item.
            var perspective =
                ContainerManager.UIPanelInformation
                    .Where(info => info.PanelInformation.Definition == Definition.UIElementDefinition)
                    .Where(info => info.IsEnabled);

            perspective
                        .Select(CreateSubmenuItem)
                        .ForEach(o => MenuControl.Items.Add(o));
            IsItemVisible = MenuControl.Items.Count != 0;
        }

        public Func<IPanelUIInformation, string> CustomName
        {
            get
            {
                // A custom name function from the definition wins; otherwise the panel's creation
                // name is used, falling back to the information's own name when that is null.
                return Definition.CustomMenuName
                    ??
                        (info => info.PanelInformation.CreationInformation.Name ?? info.Name);
            }
        }

        public virtual MenuItem CreateSubmenuItem(IPanelUIInformation info)
        {
            var createSubmenuItem = new MenuItem
            {
                Header = CustomName(info),
                IsCheckable = true,
                DataContext = info
            };
            // The binding path is the name of IsActive, resolved against the item's DataContext,
            // so the check mark follows that instance's active state.
            createSubmenuItem.SetBinding(MenuItem.IsCheckedProperty, ReflectionUtils.GetPropertyName(() => info.IsActive));
            return createSubmenuItem;
        }

        public override void Attach(
            MenuManager menuManager, 
            ItemsControl parentMenuItem, 
            object startingSibling)
        {
            base.Attach(menuManager, parentMenuItem, startingSibling);
            ContainerManager.PanelContainerCreated += OnPanelContainerCreated;
            ContainerManager.PanelRemoved += OnPanelRemoved;   
        }

        private void OnPanelRemoved(object sender, UIElementManagerEventArgs e)
        {
            UpdateMenuItems();
        }

        private void OnPanelContainerCreated(object sender, UIElementManagerEventArgs e)
        {
            UpdateMenuItems();
        }
        
        public override ItemsControl CreateMenuItem()
        {
            return new MenuItem { Header = Header };
        }

        protected override void OnPerspectiveChanged(object sender, PerspectiveEventArgs e)
        {
            base.OnPerspectiveChanged(sender, e);
            UpdateMenuItems();
        }
        public override void Invalidate()
        {
            // When MenuControl is null there is no submenu to fill, so the call returns without
            // rebuilding.
            if (MenuControl == null) return;
            UpdateMenuItems();
        }
    }
}
