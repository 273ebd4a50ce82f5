/*
 * Metadata attached to a panel's element definition that puts an entry for that panel into the
 * menus. When the owning definition is registered, it builds a PanelMenuOptionDefinition once and
 * registers it with the menu definition manager. The path is computed from the manager's
 * DefaultPanelMenuOption, the submenu path, the panel's name and the order index. Overridden
 * unregisters that same definition.
 */
using System;

using System.Windows.Controls;
using Microsoft.Practices.Composite.Events;
using Unity;
using Obrivan.UIComposition.Paneling;
using Obrivan.Utils;
using Obrivan.UIComposition.Paneling.Definitions;
using System.Windows;
using System.Linq.Expressions;

using System.Windows.Controls.Primitives;
namespace Obrivan.UIComposition.Menus
{
    public class PanelMenuOption : UiElementDefinitionMetadata
    {
        private PanelMenuOptionDefinition panelMenuOptionDefinition;
        private MenuPath menuPath;
        MenuPath submenuPath;
        int orderIndex;
        Func<IPanelUIInformation, string> customMenuName;
        public MenuPath MenuPath { get => menuPath; set => menuPath = value; }
        public override bool SupportsMultiple
        {
            get { return false; }
        }
        public override void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            var uiElementDefinition = newOwner.SafeCast<UIElementDefinition>("The expected type was {0}");
            var mm = container.AssertParameterNotNull("container").Resolve<MenuDefinitionManager>();
            // Example: with no default set, SubmenuPath Panels, a panel named Log and OrderIndex
            // 3, the computed path is built from View, Panels, Log and 3 in that order.
            MenuPath tempMenuPath= new MenuPath 
                    { mm.Metadata.GetValue((DefaultPanelMenuOption o) => o.MenuPath) 
                                ?? DefaultMenuPath };
            if (this.SubmenuPath != null)
            {
                tempMenuPath.Add(this.SubmenuPath);
            }
            // The name from the owner's AvalonMetadata is preferred; without it, the Name of the
            // view-model interface type is used.
            tempMenuPath.Add(uiElementDefinition.Metadata.GetValue((AvalonMetadata x) => x.Name) 
                                ?? uiElementDefinition.IViewModel.Name);
            tempMenuPath.Add(OrderIndex);
            // The definition is created only on the first registration and reused afterwards, so
            // later changes to the path or name properties do not reach it. An explicit MenuPath
            // replaces the computed one entirely.
            if (panelMenuOptionDefinition == null)
            {
                panelMenuOptionDefinition = new PanelMenuOptionDefinition(uiElementDefinition)
                {
                    MenuPath = this.MenuPath ?? tempMenuPath,
                    CustomMenuName = CustomMenuName,
                    Metadata = Metadata
                };
            }
            mm.RegisterMenuDefinition(panelMenuOptionDefinition);
            base.OwnerRegistered(container, newOwner);
        }

        public override void Overridden(IUnityContainer container, object oldOwner)
        {
            var mm = container.AssertParameterNotNull("container").Resolve<MenuDefinitionManager>();
            mm.UnregisterMenuDefinition(panelMenuOptionDefinition);
        }

        private static readonly MenuPath DefaultMenuPath = new MenuPath { "View" };

        public override object Clone()
        {
            return ReflectionUtils.CloneByProperties<PanelMenuOption>(this);
        }
        public MenuPath SubmenuPath { get => submenuPath; set => submenuPath = value; }
        public int OrderIndex { get => orderIndex; set => orderIndex = value; }
        public Func<IPanelUIInformation, string> CustomMenuName { get => customMenuName; set => customMenuName = value; }
    }
}
