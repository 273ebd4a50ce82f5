/*
 * Base factory for the commands offered on property grid rows. Every getter returns the no-op
 * EmptyCommand or an empty sequence, except favourites, which come from the object adapter's
 * favourites manager. Subclasses override the getters they support, and adapters such as
 * ObjectListPropertyAdapter call them to obtain append, insert, delete and move actions.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.Utils;

#endregion

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectPropertyCommandManager
    {
        public virtual ICommand GetEditCommand(ObjectItemAdapterBase adapter)
        {
            return EmptyCommand.Instance;
        }

        public virtual ICommand GetResetCommand(ObjectItemAdapterBase adapter)
        {
            return EmptyCommand.Instance;
        }

        /// <summary>
        ///     Gets the commands for an adapter object
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public virtual IEnumerable<ICommand> GetCommands(ObjectItemAdapterBase adapter)
        {
            return Enumerable.Empty<ICommand>();
        }

        /// <summary>
        /// Called by ObjectListPropertyAdapter.AppendItemCommand whenever a command manager is set.
        /// </summary>
        public virtual ICommand GetListAppendCommand(ObjectListPropertyAdapter adapter)
        {
            return EmptyCommand.Instance;
        }

        public virtual ICommand GetListItemInsertBeforeCommand(ObjectListItemAdapter adapter)
        {
            return EmptyCommand.Instance;
        }

        public virtual ICommand GetListItemInsertAfterCommand(ObjectListItemAdapter adapter)
        {
            return EmptyCommand.Instance;
        }

        public virtual ICommand GetListItemDeleteCommand(ObjectListItemAdapter adapter)
        {
            return EmptyCommand.Instance;
        }

        public virtual ICommand GetListItemMoveUpCommand(ObjectListItemAdapter adapter)
        {
            return EmptyCommand.Instance;
        }

        public virtual ICommand GetListItemMoveDownCommand(ObjectListItemAdapter adapter)
        {
            return EmptyCommand.Instance;
        }

        /// <summary>
        /// With no favourites manager there are no favourite commands; otherwise the manager's
        /// commands are copied into a list, so they are enumerated once, at call time.
        /// </summary>
        public virtual IEnumerable<ICommand> GetChangeFavouriteCommand(ObjectPropertyAdapter objectPropertyAdapter)
        {
            var favDesc = objectPropertyAdapter.ObjectAdapter.FavouritesManager;
            return favDesc == null ? Enumerable.Empty<ICommand>() : favDesc.GetFavouritesCommands(objectPropertyAdapter).ToList();
        }

        public virtual ICommand GetCreateValueAdvancedCommand(ObjectComplexPropertyAdapter objectComplexPropertyAdapter)
        {
            return EmptyCommand.Instance;
        }

        public virtual ICommand GetCreateValueCommand(ObjectComplexPropertyAdapter objectComplexPropertyAdapter)
        {
            return EmptyCommand.Instance;
        }
    }
}
