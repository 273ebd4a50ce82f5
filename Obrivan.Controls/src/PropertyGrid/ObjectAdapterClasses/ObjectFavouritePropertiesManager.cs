/*
 * Default favourites manager that reports no property as a favourite and offers no commands.
 * Subclasses override the virtual methods and call RaiseFavouritesChanged when their set changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectFavouritePropertiesManager : IObjectFavouritePropertiesManager
    {
        #region Methods

        public virtual IEnumerable<ICommand> GetFavouritesCommands(ObjectItemAdapterBase adapter)
        {
            return Enumerable.Empty<ICommand>();
        }

        public virtual bool IsFavourite(ObjectItemAdapterBase adapter)
        {
            return false;
        }

        #endregion

        #region Events

        public event EventHandler<EventArgs> FavouritesChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void RaiseFavouritesChanged()
        {
            if (FavouritesChanged != null)
            {
                FavouritesChanged(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
