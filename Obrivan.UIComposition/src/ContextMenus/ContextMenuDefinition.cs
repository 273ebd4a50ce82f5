using System;
using System.Linq;
using System.Windows.Input;
using Unity;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;
namespace Obrivan.UIComposition.ContextMenus
{
    /// <summary>
    /// A definition for a GUI context menu
    /// </summary>
    public class ContextMenuDefinition : MenuDefinition , IContextMenuDefinition
    {
        /// <summary>
        /// Gets or sets the command that is excueted when this item is clicked.  
        /// </summary>
        /// <remarks>
        /// The value of the commandparmerter is set by the <see cref="P:ContextMenuManager.CommandAdapterOwner"/>.
        /// </remarks>
        public override ICommand Command
        {
            get
            {
                return base.Command;
            }
            set
            {
                // Only a new non-null command swaps the subscription, so a handler is never
                // attached twice to the same command. Assigning null keeps the old command's
                // handler attached.
                if (Command != value && value != null)
                {
                    if (Command != null) Command.CanExecuteChanged -= CommandCanExecuteChanged;
                    value.CanExecuteChanged += CommandCanExecuteChanged;
                }
                base.Command = value;
            }
        }

        // When a command's CanExexute state changes we need to make sure that we invalidate our GUI to properly reflect it.
        private void CommandCanExecuteChanged(object sender, EventArgs e)
        {
            ((IInvalidateableObject)this).Invalidate();
        }

        /// <inheritdoc />
        protected override IMenuItemManager CreateMenuItemManger(MenuManager menuManger)
        {
            // The menu manager argument is not used here; the item manager picks up its
            // MenuManager later, when it is attached.
            return new ContextMenuItemManager(this , UnityContainer);
        }

        /// <summary>
        /// Checks if this defintion is compatible with the owner of the specified context manager.
        /// <para>a definition is compatible if the owner's <see cref="E:CommandAdapter"/> contains a 
        /// <see cref="T:IParameterAdapter"/> that is compatible with this definition's <c>Command</c></para>
        /// </summary>
        /// <param name="manager">The context manager,  must not be null. </param>
        /// <returns>true if this definition is compatible with the owner of the specified context manager</returns>
        public bool IsCompatible(ContextMenuManager manager)
        {
            // A null owner or an owner without a command adapter means nothing can supply a
            // parameter, so the definition is treated as not applicable instead of failing.
            ICommandAdapterOwner owner = manager.AssertParameterNotNull("manager").CommandAdapterOwner;
            if (owner == null || owner.CommandAdapter == null) return false;
            var adapter = owner.CommandAdapter;
            // The cast throws when Command does not implement IManagedCommand. It is compatible
            // when at least one parameter adapter exists for the command.
            return adapter.GetParameterAdapters((IManagedCommand)Command).Any();
        }
    }
}
