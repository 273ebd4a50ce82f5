/*
 * Menu definition for a panel's menu entry, tied to one element definition whose supported
 * perspectives it takes on in the constructor. It picks the item manager by how many instances the
 * panel allows, and builds a unique name from its type, menu path and view-model type.
 */
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;
using System;
using System.Windows.Controls;

namespace Obrivan.UIComposition.Menus
{
    public class PanelMenuOptionDefinition : MenuDefinitionBase
    {
        private UIElementDefinition uiElementDefinition;
        private Func<IPanelUIInformation, string> customMenuName;
            
        public UIElementDefinition UIElementDefinition { get => uiElementDefinition; set => uiElementDefinition = value; }

        public PanelMenuOptionDefinition(UIElementDefinition uiElementDefinition)
        {
            UIElementDefinition = uiElementDefinition.AssertParameterNotNull("uiElementDefinition");
            Perspectives = uiElementDefinition.SupportedPerspectives;
        }
        protected override IMenuItemManager CreateMenuItemManger(MenuManager menuManger)
        {
            var panelDefinition = 
                UIElementDefinition.SafeCast<PanelDefinition>(ErrorMessages.PanelMenuOptionDefinitionMustBeAttached);            
            // Panels allowing several instances get a submenu manager that lists each instance;
            // other panels get a single checkable item.
            if (panelDefinition.SupportsMultipleInstances)
                return new MultipanelMenuOptionManager(this);
            return new PanelMenuOptionManager(this);
        }

        public Func<IPanelUIInformation, string> CustomMenuName { get => customMenuName; set => customMenuName = value; }

        public override string UniqueName
        {
            // Options for the same panel at different paths get different names, as do options for
            // different panels at the same path.
            get { return ReflectionUtils.GetSimpleAssemblyQualifiedName(GetType()) + " at " + MenuPath + " panel " + UIElementDefinition.IViewModel.FullName; }
        }
    }
}
