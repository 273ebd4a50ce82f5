using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Obrivan.UIComposition.Common;
using Unity;

namespace Obrivan.UIComposition.Menus
{
    /// <summary>
    /// Manages a specific <see cref="MenuDefinition"/>'s instance in the GUI (the instance is a UI item (i.e. a InfoPanel's context menu)
    /// </summary>
    public abstract class BaseMenuItemManager : IMenuItemManager, IInvalidateableObject
    {
        bool isItemVisible;
        EventHandler hasItemsChanged;

        /// <inheritdoc />
        public abstract bool  DefaultItemVisibility { get; }

        /// <summary>
        /// Creates a menu item and assigns a <see cref="MenuDefinition"/> to it.
        /// </summary>
        /// <returns>Returns a new menu item using the derived class' object type</returns>
        public abstract ItemsControl CreateMenuItem();

        /// <summary>
        /// This is the actual <see cref="T:ItemsControl"/> we created in <see cref="M:CreateMenuItem"/>
        /// That the MenuManager added to the visual tree.
        /// </summary>
        protected ItemsControl MenuControl { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="T:MenuDefinitionBase"/> that this manager mangages.
        /// </summary>
        protected MenuDefinitionBase Definition { get; set; }

        /// <summary>
        /// Gets a collection of perspectives (<see cref="Type"/>) that are assoicated with this object.  If no perspecitve(s)
        /// are assoicated we return null.
        /// </summary>
        protected virtual IEnumerable<Type> Perspectives { get { return Definition?.Perspectives; } }


        /// <summary>
        /// Gets the header of this menu item.
        /// </summary>
        /// <remarks>
        /// The MenuItem's header is determined in the following policy: <para />
        /// 1. If <see cref="MenuDefinition.Header"/> is not null we use this. <para />
        /// 2. Otherwise we use the last value in the <see cref="MenuDefinitionBase.MenuPath"/> using the <see cref="P:MenuPathToken.DisplayName"/> property. <para />
        /// </remarks>
        /// <returns>the header </returns>
        public virtual string Header
        {
            get
            {
                // An explicit header wins. Otherwise, for a path whose last display name is
                // "Open", the header is "Open". An empty path gives a null header.
                string ret = Definition.Header;
                if (ret == null)
                {
                    ret = Definition.MenuPath.Select(m => m.DisplayName).LastOrDefault();
                }
                return ret;
            }
        }

        /// <summary>
        /// Creates a new instance from a <see cref="MenuDefinition"/>
        /// </summary>
        /// <param name="menuDefinition">The definition to base the manager on.</param>
        protected BaseMenuItemManager(MenuDefinitionBase menuDefinition)
        {
            Definition = menuDefinition;
        }

        #region IMenuItemManager Members

        /// <summary>
        /// Gets whether the item is visible or not.  If it is not visible we collapse it.
        /// </summary>
        public bool IsItemVisible
        {
            get { return isItemVisible; }
            protected set
            {
                // Only an actual change touches the control and raises HasItemsChanged, so setting
                // the same value again fires nothing.
                if (isItemVisible != value)
                {
                    if (!value)
                    {
                        MenuControl.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        // Clearing the local value rather than setting Visible lets styles or
                        // bindings decide visibility again.
                        MenuControl.ClearValue(ItemsControl.VisibilityProperty);
                    }
                    isItemVisible = value;
                    if (hasItemsChanged != null)
                    {
                        hasItemsChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <inheritdoc />
        public event EventHandler HasItemsChanged
        {
            add { hasItemsChanged = (EventHandler)Delegate.Combine(hasItemsChanged, value); }
            remove { hasItemsChanged = (EventHandler)Delegate.Remove(hasItemsChanged, value); }
        }

        /// <inheritdoc />
        public virtual void Attach(MenuManager menuManager, ItemsControl parentMenuItem , object startingSibling)
        {
            MenuManager = menuManager;

            // Only items tied to perspectives follow perspective changes. Items without
            // perspectives keep their default visibility.
            if (Perspectives != null)
            {
                MenuManager.PerspectiveChanged += OnPerspectiveChanged;
            }
            // The control has to exist before IsItemVisible is set, because the setter writes to
            // MenuControl.
            MenuControl = CreateMenuItem();
            // The field is first set to the opposite of the default so that the setter below sees
            // a change. The control's visibility is then applied and HasItemsChanged is raised
            // once, even when the default is visible.
            isItemVisible = !DefaultItemVisibility;
            IsItemVisible = !isItemVisible;

            if (parentMenuItem != null)
            {
                // A null sibling puts the item first. Otherwise it goes right after the sibling. A
                // sibling not found in the parent gives IndexOf -1 + 1 = 0, which also puts the
                // item first.
                int indexIntoParent = startingSibling == null ? 0 : parentMenuItem.Items.IndexOf(startingSibling) + 1;
                parentMenuItem.Items.Insert(indexIntoParent, MenuControl);
            }
            Invalidate();
        }

        /// <inheritdoc />
        public MenuManager MenuManager { get; set; }

        /// <summary>
        /// Shows the item only when one of its perspectives matches the new perspective.
        /// </summary>
        protected virtual void OnPerspectiveChanged(object sender, PerspectiveEventArgs e)
        {
            // IsAssignableFrom means a perspective type also matches any view type derived from
            // it.
            IsItemVisible = Perspectives.Any(p => p.IsAssignableFrom(e.Perspective));
        }
        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            return Definition != null ? Definition.ToString() : base.ToString();
        }

        /// <inheritdoc />
        public virtual void Invalidate()
        {
        }
    }
}
