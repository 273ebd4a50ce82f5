using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Controls;
using Obrivan.UIComposition.Shortcuts;
using Unity;
using Obrivan.UIComposition.Shortcuts.ShortcutBindings;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Obrivan.UIComposition.Menus
{
    /// <summary>
    /// Manages a UI element, such as a menuItem represented by a <see cref="MenuDefinition"/>
    /// </summary>
    public class SimpleMenuItemManager : BaseMenuItemManager
    {
        private readonly ShortcutDefinitionManager shortCutManager;


        /// <summary>
        /// A dependency injection container.
        /// </summary>
        public IUnityContainer  UnityContainer { get; set; }

        /// <summary>
        /// Gets the definition this manager is managing.
        /// </summary>
        new public MenuDefinition Definition { get { return (MenuDefinition) base.Definition; } }

        /// <summary>
        /// Returns the <see cref="MenuItem" /> that this manager manages or null if this manager has not created an element.
        /// </summary>
        public MenuItem MenuItem
        {
            get
            {
                return MenuControl as MenuItem;
            }
        }

        /// <summary>
        /// Creates a new instance from a <see cref="MenuDefinition"/>
        /// </summary>
        /// <param name="menuDefinition">The <see cref="MenuDefinition"/> to manager.</param>
        /// <param name="unityContainer"></param>
        public SimpleMenuItemManager(MenuDefinition menuDefinition , IUnityContainer unityContainer)
            : base(menuDefinition)
        {
            UnityContainer = unityContainer;
            // The subscription is never removed, so the shortcut manager holds a reference to this
            // manager for as long as it lives.
            shortCutManager = UnityContainer.Resolve<ShortcutDefinitionManager>();
            shortCutManager.ShortcutsChanged += shortCutManager_ShortcutsChanged;
        }

        /// <summary>
        /// Returns the command that this item should be executed when it is clicked.
        /// </summary>
        /// <remarks>
        /// This is in a seperate function to facilitate derived classes changing the command that is used to execute the item.
        /// </remarks>
        /// <returns>The command to use.</returns>
        public virtual ICommand Command()
        {
            return Definition.Command;
        }

        /// <inheritdoc />
        public override ItemsControl CreateMenuItem()
        {
            // Command() is virtual, so derived managers can put a wrapped command on the item
            // instead of the definition's own command.
            ICommand command =  Command();
            return new MenuItem
                       {
                           Command = command,
                           Header = Header,                                                        
                           InputGestureText = CreateInputGestureText(),
                           ToolTip = Definition.ToolTip
                       };
        }

        /// <summary>
        /// Gets the keyboard shortcut (<see cref="KeyGesture"/>) that will activate this menu item.
        /// </summary>
        /// <returns>The string to display</returns>
        protected virtual string CreateInputGestureText()
        {
            ShortcutDefinition shortcut = Definition.ShortcutDefinition;
            if (shortcut == null)
            {
                // DefaultIfEmpty makes sure the lookup runs at least once with a null panel when
                // no panel view models exist. Placeholder bindings that are EmptyShortcutBinding
                // are skipped, and the first remaining shortcut wins.
                shortcut = (from pvm in MenuManager.PanelViewModels.DefaultIfEmpty()
                            from a in shortCutManager.GetShortcutByCommandInstance(MenuManager.Context, pvm ,Definition.Command)
                            where !(a.ShortcutBinding is EmptyShortcutBinding)
                            select a).FirstOrDefault();
            }
            // No shortcut gives a null gesture text, so no shortcut is shown.
            return shortcut?.DisplayName;
        }

        void shortCutManager_ShortcutsChanged(object sender, EventArgs e)
        {
            // MenuItem is null until CreateMenuItem has run; there is nothing to update until then.
            if (MenuItem == null)
                return;
            MenuItem.InputGestureText = CreateInputGestureText();
        }

        /// <inheritdoc />
        public override bool DefaultItemVisibility { get { return true; } }
    }
}
