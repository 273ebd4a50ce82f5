/*
 * Declares menu item managers that attach through a MenuManager, a parent ItemsControl and a
 * starting sibling, expose visibility, and raise HasItemsChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Obrivan.UIComposition.Common;

namespace Obrivan.UIComposition.Menus
{
    public interface IMenuItemManager : IInvalidateableObject
    {
        void Attach(MenuManager menuManager, ItemsControl parentMenuItem, object startingSibling);

        bool IsItemVisible { get; }

        event EventHandler HasItemsChanged;
    }

    public interface IMenuItemWithChildren : IMenuItemManager, IInvalidateableObject
    {
        /// <summary>
        /// Children arrive in batches, and each batch is tagged with an integer group number.
        /// </summary>
        void AddChildrenGroup(int group, IEnumerable<IMenuItemManager> children);
    }
}
