/*
 * Turns a context menu item into a checkable toggle whose check mark follows the state reported by
 * its command. The command and parameter come from the base class, where the parameter is the
 * manager's command adapter owner. Creation, invalidation and a can-execute change on the adapted
 * command each re-read GetState, so the check mark stays in step with the owner.
 */
using System.Windows.Controls;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;
using Unity;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Obrivan.UIComposition.ContextMenus
{
    /// <summary>
    /// Manages menu item state according to the command that is supplied in the <see cref="ContextMenuDefinition"/>.
    /// </summary>
    /// <remarks>
    /// The specificed command's <see cref="ContextMenuDefinition.Command"/> on this object must implement <see cref="IStatefulManagedCommand"/>
    /// </remarks>
    public class StatefulContextMenuItemManager : ContextMenuItemManager
    {
        /// <inheritdoc />
        public StatefulContextMenuItemManager(MenuDefinition menuDefinition, IUnityContainer unityContainer)
            : base(menuDefinition, unityContainer)
        {
        }

        /// <inheritdoc />
        public override ItemsControl CreateMenuItem()
        {
            var element = (MenuItem)base.CreateMenuItem();
            var cmd = element.Command.SafeCast<IStatefulManagedCommand>(ErrorMessages.CommandMustImplementIStatefulManagedCommand);

            element.IsCheckable = true;
            // The initial check state is read from the parameter the base class has just assigned.
            element.IsChecked = cmd.GetState(element.CommandParameter);
            return element;
        }

        /// <inheritdoc />
        public override void Invalidate()
        {
            base.Invalidate();
            // Base Invalidate returns early without a control, so nothing is checked before a menu
            // item exists.
            if (MenuItem == null)
                return;

            var cmd = MenuItem.Command.SafeCast<IStatefulManagedCommand>(ErrorMessages.CommandMustImplementIStatefulManagedCommand);
            MenuItem.IsChecked = cmd.GetState(MenuItem.CommandParameter);
        }

        /// <inheritdoc />
        protected override void OnAdaptedCmdCanExecuteChanged(object sender, System.EventArgs e)
        {
            // Visibility is updated first, then the check state is refreshed from the same
            // command.
            base.OnAdaptedCmdCanExecuteChanged(sender, e);
            var cmd = MenuItem.Command.SafeCast<IStatefulManagedCommand>(ErrorMessages.CommandMustImplementIStatefulManagedCommand);
            MenuItem.IsChecked = cmd.GetState(MenuItem.CommandParameter);
        }
    }
}
