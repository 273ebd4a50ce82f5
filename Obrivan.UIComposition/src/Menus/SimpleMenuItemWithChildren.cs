/*
 * Builds WPF menu items that hold groups of child menu item managers, with a Separator placed
 * before every non-empty group after the first. Groups added before the item is attached are
 * stored and attached in Attach; groups added later are attached at once. A parent becomes visible
 * only when some child reports it is visible. RootMenuItem uses an existing ItemsControl as the
 * menu instead of creating one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Obrivan.UIComposition.Common;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Menus
{
    /// <summary>
    /// Simple Menu item which is represented by its name as header and containing other IMenuItemWithChildren objects
    /// </summary>
    public class SimpleMenuItemWithChildren : BaseMenuItemManager, IMenuItemWithChildren
    {
        public sealed override string Header
        {
            get { return MenuPathToken.Name; }
        }

        public MenuPathToken MenuPathToken { get; private set; }

        /// <summary>
        /// Flips to false after the first non-empty group is attached; empty groups leave it
        /// unchanged.
        /// </summary>
        bool firstGroup = true;
        private readonly List<Tuple<int, IEnumerable<IMenuItemManager>>> AllChildren = new List<Tuple<int, IEnumerable<IMenuItemManager>>>();

        public SimpleMenuItemWithChildren(MenuPathToken path) : base(null)
        {
            MenuPathToken = path;
        }

        /// <summary>
        /// Adds a group of children that adds a separator
        /// </summary>
        public void AddChildrenGroup(int group, IEnumerable<IMenuItemManager> children)
        {
            AllChildren.Add(Tuple.Create(group, children));
            // MenuControl is null until Attach has run, and Attach then replays every stored
            // group.
            if (MenuControl != null)
            {
                AddChildrenToMenuItem(children);
            }
        }

        private void AddChildrenToMenuItem(IEnumerable<IMenuItemManager> children)
        {
            if (!children.Any()) return;

            Separator separator = null;
            if (!firstGroup)
            {
                MenuControl.Items.Add(separator = new Separator());
            }
            firstGroup = false;

            // Children are attached in reverse order. Each one gets this group's separator as its
            // starting sibling, or null for the first group, and the parent subscribes to its
            // visibility changes.
            children.Reverse().ForEach(m =>
                                           {
                                               m.HasItemsChanged += ChildHasItemsChanged;
                                               m.Attach(MenuManager, MenuControl, separator);
                                           });
        }

        private void ChildHasItemsChanged(object obj, EventArgs e)
        {
            // Recomputed over all groups, so hiding one child keeps the parent visible while any
            // other child is still visible.
            IsItemVisible = AllChildren.SelectMany(m => m.Item2).Any(m => m.IsItemVisible);
        }

        public override ItemsControl CreateMenuItem()
        {
            return new MenuItem { Header = Header };
        }

        public override void Attach(MenuManager menuManager, ItemsControl parentMenuItem, Object startingSibling)
        {
            base.Attach(menuManager, parentMenuItem, startingSibling);

            foreach (var children in AllChildren)
            {
                AddChildrenToMenuItem(children.Item2);
            }
        }

        #region General

        public override String ToString()
        {
            return Header;
        }

        /// <summary>
        /// The item starts hidden until a child reports visible items.
        /// </summary>
        public override Boolean DefaultItemVisibility
        {
            get { return false; }
        }

        #endregion General
    }

    /// <summary>
    /// Root item defines an already given menu (ItemsControl) as root
    /// </summary>
    public class RootMenuItem : SimpleMenuItemWithChildren
    {
        public RootMenuItem(ItemsControl rootMenuItem) : base(new MenuPathToken())
        {
            RootMenu = rootMenuItem;
        }

        public override ItemsControl CreateMenuItem()
        {
            // Hands back the supplied control instead of creating a new MenuItem as the base class
            // does.
            return RootMenu;
        }

        public ItemsControl RootMenu { get; set; }
    }
}
