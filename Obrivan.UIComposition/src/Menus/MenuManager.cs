/*
 * Turns a flat set of menu definitions for a context type into a nested menu. Attach stores an
 * optional PanelContainerManager, reads MenuDefinitions, groups them with the recursive CreateMenu
 * and wraps the result in a RootMenuItem. It then attaches that root with no parent item and no
 * sibling. Perspective changes reported by the container manager go to CurrentPerspective, which
 * raises this manager's PerspectiveChanged for the item managers. CreateMenu reads one token of
 * each definition's MenuPath per depth level. It returns ordered (order key, items) tuples, where
 * the first tuple holds plain items and each further tuple holds a menu group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obrivan.Data;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Menus
{
    public class MenuManager
    {
        private PanelContainerManager containerManager;

        public MenuManager(MenuDefinitionManager menuDefinitionManger, Type context, params Type[] panelViewModel)
        {
            MenuDefinitionManager = menuDefinitionManger;
            Context = context;
            PanelViewModels = panelViewModel;
        }

        private IMenuItemManager rootMenuManager;

        public MenuDefinitionManager MenuDefinitionManager { get; private set; }

        public IUnityContainer UnityContainer
        {
            get { return MenuDefinitionManager.Container; }
        }

        #region Tracking the context
       

        public Type Context { get; private set; }

        public IEnumerable<Type> PanelViewModels { get; private set; }
        
        public PanelContainerManager ContainerManager
        {
            get { return containerManager; }
            private set
            {
                // Subscribes the new manager so its perspective changes update CurrentPerspective.
                if (value != null)
                    value.PerspectiveChanged += OnContainerManagerPerspectiveChanged;
                containerManager = value;
            }
        }

        private void OnContainerManagerPerspectiveChanged(object sender, UIElementManagerEventArgs e)
        {
            CurrentPerspective = e.Perspective;
        }

        public event EventHandler<PerspectiveEventArgs> PerspectiveChanged;

        private Type currentPerspective;

        public Type CurrentPerspective
        {
            get { return currentPerspective; }
            set
            {
                // Raises the event on every assignment, even when the value is unchanged.
                currentPerspective = value;
                if (PerspectiveChanged != null)
                    PerspectiveChanged(this, new PerspectiveEventArgs(value));
            }
        }

        protected virtual IEnumerable<MenuDefinitionBase> MenuDefinitions
        {
            // Virtual so that subclasses can filter the definitions; ContextMenuManager does this.
            get { return MenuDefinitionManager.GetMenuDefinitions(Context); } 
        }
        #endregion

      
        #region Create MenuManager(s)/  Attach/ Update Menu
        public virtual void Attach(ItemsControl menu, PanelContainerManager newContainerManager = null)
        {
            ContainerManager = newContainerManager;

            var definitions = MenuDefinitions;
            // Depth 0 starts grouping at the first MenuPath token.
            rootMenuManager = CreateRootMenuManager(menu, CreateMenu(definitions, 0));
            rootMenuManager.Attach(this, null, null);
        }

        protected virtual IMenuItemManager CreateRootMenuManager(ItemsControl rootMenu, IEnumerable<Tuple<int, IEnumerable<IMenuItemManager>>> definitions)
        {
            rootMenu.AssertParameterNotNull("rootMenu");
            definitions.AssertParameterNotNull("definitions");
            var menu = new RootMenuItem(rootMenu);
            foreach (var t in definitions)
            {
                // Each tuple becomes one children group, keyed by its order value.
                menu.AddChildrenGroup(t.Item1, t.Item2);
            }
            return menu;
        }

        protected IEnumerable<Tuple<int, IEnumerable<IMenuItemManager>>> CreateMenu(IEnumerable<MenuDefinitionBase> definitions, int depth)
        {
            // Definitions whose path ends at this depth get their own hash in the key, so equal
            // leaf tokens stay separate items, while definitions that go deeper share key 0 and
            // merge under one parent. Tokens without an Index sort last. Among the group's tokens,
            // one whose DisplayName differs from its Name is preferred as the label. MenuDef is a
            // single null when the group holds only deeper definitions.
            var group = from d in definitions
                        let pathToken = d.MenuPath[depth]
                        group d by new { PathToken = pathToken, GroupHash = d.MenuPath.Length == depth + 1 ? d.GetHashCode() : 0 } into g
                        orderby g.Key.PathToken.Index ?? int.MaxValue
                        select new { PathToken = g.Select(d => d.MenuPath[depth]).FirstOrDefault(p => p.DisplayName != p.Name) ?? g.Key.PathToken, MenuDef = g.Where(d => d.MenuPath.Length - 1 == depth).DefaultIfEmpty(), Children = g.Where(d => d.MenuPath.Length - 1 != depth).ToList() };
            List<Tuple<int, IEnumerable<IMenuItemManager>>> itemList = new List<Tuple<int, IEnumerable<IMenuItemManager>>>();
            var simpleItemList = new List<IMenuItemManager>();
            // Plain items live in one list keyed int.MinValue; it is added first, and the stable
            // sort at the end keeps it ahead of groups with the same key.
            itemList.Add(Tuple.Create<int, IEnumerable<IMenuItemManager>>(int.MinValue, simpleItemList));
            foreach (var item in group)
            {
                if (item.PathToken.TokenType == MenuPathTokenType.MenuGroup)
                {
                    // Single() requires that the definitions under a group token produce exactly
                    // one tuple, so a further MenuGroup token directly under it makes this throw.
                    var s =
                        CreateMenu(item.Children, depth + 1).Single();
                    var groupItems = s.Item2;
                    // A group with no Index gets int.MinValue here, not the MaxValue used when
                    // sorting tokens.
                    itemList.Add(Tuple.Create<int, IEnumerable<IMenuItemManager>>(item.PathToken.Index ?? int.MinValue,
                                                                                  groupItems));   
                }
                else
                {
                    
                    foreach(var menuDef in  item.MenuDef)
                    {
                        // For example, paths [File, Open] and [File, Save] form one File group
                        // with a null MenuDef, giving a SimpleMenuItemWithChildren whose children
                        // are built at depth 1.
                        var m = menuDef == null
                                ? (IMenuItemManager) new SimpleMenuItemWithChildren(item.PathToken)
                                : menuDef.GetMenuItemManger(this);  
                        
                        if (item.Children.Any())
                        {
                            // The cast requires m to implement IMenuItemWithChildren.
                            foreach (Tuple<int, IEnumerable<IMenuItemManager>> childrenGroup in CreateMenu(item.Children, depth + 1))
                            ((IMenuItemWithChildren)m).AddChildrenGroup(childrenGroup.Item1, childrenGroup.Item2);
                        }
                        simpleItemList.Add(m);
                        
                    }
                    
                }
            }
            
            // The result is deferred, so it sorts itemList again on each enumeration.
            var r = from t in itemList
                    orderby t.Item1
                    select t;
            return r;               
        }
        #endregion
    }
    // PerspectiveEventArgs (raised by PerspectiveChanged) is in PerspectiveEventArgs.cs.

}
