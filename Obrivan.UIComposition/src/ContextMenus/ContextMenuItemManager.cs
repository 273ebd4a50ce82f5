using System.Windows.Controls;
using System.Windows.Input;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;
using Unity;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Obrivan.UIComposition.ContextMenus
{
    /// <summary>
    /// Manages a specific instance of a <see cref="ContextMenuDefinition"/>
    /// </summary>
    public class ContextMenuItemManager : SimpleMenuItemManager
    {
        /// <inheritdoc />
        public ContextMenuItemManager(MenuDefinition menuDefinition, IUnityContainer unityContainer) :
            base(menuDefinition , unityContainer)
        {

        }

        
        /// <summary>
        /// We override this function and return the command from the <see cref="MenuDefinition.Command"/>
        /// <para />
        /// The return command is a <see cref="MultiAdaptedCommand"/> that is built from the <see cref="MenuDefinition.Command"/>
        /// and the <see cref="ICommandAdapter"/> supplied by the <see cref="ICommandAdapterOwner"/> retrived from the <see cref="Menus.MenuManager.CommandAdapterOwner"/>
        /// </summary>
        /// <returns>The command to execute when the element this object manages in the GUI (a menu item) is invoked.</returns>
        public override ICommand Command()
        {
            var cmd = (IManagedCommand)base.Command();
            // A command that is not an IManagedCommand fails the cast. The menu manager must be a
            // ContextMenuManager, and its adapter owner must be set by the time the item is
            // created.
            MultiAdaptedCommand adapted = MultiAdaptedCommand.CreateMultiAdaptedCommand(cmd, ((ContextMenuManager)MenuManager).CommandAdapterOwner.CommandAdapter);

            // Every call builds a new adapted command and subscribes to it, so this should be
            // called once per created menu item.
            adapted.CanExecuteChanged += OnAdaptedCmdCanExecuteChanged;
            return adapted;
        }

        /// <summary>
        /// Called from the adapted <see cref="MultiAdaptedCommand"/> when its comand-can-execute state has changed.
        /// </summary>
        /// <param name="sender">The <see cref="MultiAdaptedCommand"/> which fired the event</param>
        /// <param name="e">Standard event args</param>
        protected virtual void OnAdaptedCmdCanExecuteChanged(object sender, System.EventArgs e)
        {
            // Visibility follows whether the clicked object, held as the command parameter, can be
            // converted for this command, not whether the command can execute.
            IsItemVisible = ((MultiAdaptedCommand)sender).CanConvert(MenuItem.CommandParameter);
        }

        /// <inheritdoc />
        public override ItemsControl CreateMenuItem()
        {
            var retVal = base.CreateMenuItem()
                             .SafeCast<MenuItem>(ErrorMessages.UnexpectedMenuItemType);
            // The adapter owner is the parameter, so CanConvert and execution both see the object
            // the menu was opened on.
            retVal.CommandParameter = ((ContextMenuManager)MenuManager).CommandAdapterOwner;
            return retVal;
        }

        /// <summary>
        /// Before we call the base invalidate we raise CanExecuteChanged on the <see cref="MultiAdaptedCommand"/>
        /// that we adapt so it is forced to re-generate state.  Otherwise
        /// commands that are ICommanStatefulCommand will not be invalidated properly.
        /// </summary>
        public override void Invalidate()
        {
            // An Invalidate that arrives before Attach has created the control is ignored.
            if (MenuControl == null) return;
            var adapted = MenuItem.Command as MultiAdaptedCommand;
            if (adapted != null)
            {
                adapted.RaiseCanExecuteChanged();
            }
            base.Invalidate();
        }
    }
}
