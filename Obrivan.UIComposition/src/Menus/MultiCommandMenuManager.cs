/*
 * Lets one managed command appear as a menu item whose submenu holds one entry per alias. When the
 * owning command is registered, MultiMainMenuItem builds a MultiCommandMenuDefinition from its
 * settings and registers it with the container's MenuDefinitionManager. When the command is
 * overridden, it unregisters that same definition. The definition creates a
 * MultiCommandMenuManager. That manager rebuilds the submenu on Attach, on a perspective change
 * and on Invalidate, keeping only the aliases allowed in the current perspective. Each submenu
 * item runs the command through a wrapper that supplies the alias's parameter.
 */
using Unity;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Menus
{
    public class MultiMainMenuItem : Commanding.CommandMetadata
    {
        public override bool SupportsMultiple
        {
            get { return true; }
        }

        /// <summary>
        /// Kept so that Overridden unregisters the same instance; it is null if Overridden runs
        /// before OwnerRegistered.
        /// </summary>
        MultiCommandMenuDefinition registeredDefinition;
        public override void OwnerRegistered(Unity.IUnityContainer container, object newOwner)
        {
            // The cast throws if newOwner is not an IManagedCommand. Metadata passes the backing
            // field, so a collection that was never read is passed as null.
            registeredDefinition = new MultiCommandMenuDefinition
            {
                Command = (Commanding.IManagedCommand) newOwner,
                CommandAliases = CommandAliases,
                Perspectives = Perspectives,
                ToolTip = Tooltip,
                Context = Context,
                MenuPath = MenuPath,
                Metadata = metadata
            };
            container.AssertParameterNotNull("container").Resolve<MenuDefinitionManager>().RegisterMenuDefinition(registeredDefinition);
        }
        public override void Overridden(Unity.IUnityContainer container, object oldOwner)
        {
            container.AssertParameterNotNull("container").Resolve<MenuDefinitionManager>().UnregisterMenuDefinition(registeredDefinition);
        }

        /// <summary>
        /// A factory that is called on every rebuild, so the alias list is read again each time.
        /// </summary>
        public System.Func<IEnumerable<MultiCommandAlias>> CommandAliases { get; set; }
        public IEnumerable<System.Type> Perspectives { get; set; }
        public string Tooltip { get; set; }
        /// <summary>
        /// Hides the base Context; this value is the one copied into the definition.
        /// </summary>
        public new System.Type Context { get; set; }

        public MenuPath MenuPath { get; set; }

        MetadataCollection metadata;
        public MetadataCollection Metadata
        {
            // Created lazily on the first read.
            get { return metadata ?? (metadata = new MetadataCollection()); }
            set { metadata = value; }
        }
      
        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }

  
    public class MultiCommandMenuDefinition : MenuDefinitionBase
    {
        public Commanding.IManagedCommand Command { get; set; }
        public System.Func<IEnumerable<MultiCommandAlias>> CommandAliases { get; set; }

        protected override IMenuItemManager CreateMenuItemManger(MenuManager menuManger)
        {
            return new MultiCommandMenuManager(this);
        }
        public override string UniqueName
        {
            get { 
                // Combines the type name, menu path and command text.
                return GetType().GetSimpleAssemblyQualifiedName() + " at " + MenuPath + " command: " + Command; }
        }

    }

    public class MultiCommandMenuManager : BaseMenuItemManager
    {
        
        public MultiCommandMenuDefinition MenuDefinition
        {
            get
            {
                // The cast holds because the constructor accepts only a
                // MultiCommandMenuDefinition.
                return (MultiCommandMenuDefinition)Definition;
            }
        }

        public MultiCommandMenuManager(MultiCommandMenuDefinition definition) : base(definition)
        {
        }
        public override ItemsControl CreateMenuItem()
        {
            return new MenuItem()
                       {
                           Header = Header,
                           ToolTip = MenuDefinition.ToolTip,
                       };
        }

        /// <summary>
        /// Fallback used when neither the alias nor this manager lists perspectives.
        /// </summary>
        static readonly IEnumerable<System.Type> DefaultPerspective = new[] { typeof(IPerspective) };
        public virtual MenuItem CreateSubmenuItem(MultiCommandAlias alias)
        {
            return new MenuItem()
                       {
                           Header = alias.DisplayName,
                           Command = MenuDefinition.Command.CreateCommandWrapper(o => alias.CommandParameter()),
                           ToolTip = alias.Tooltip,
                       };
        }

        public override void Attach(MenuManager menuManager, ItemsControl parentMenuItem, object startingSibling)
        {
            base.Attach(menuManager, parentMenuItem, startingSibling);
            // The submenu can only be filled after base.Attach has provided MenuControl.
            UpdateMenuItems();
        }

        public void UpdateMenuItems()
        {
            // Clearing first stops repeated rebuilds from duplicating entries.
            MenuControl.Items.Clear();
            var defaultPerspectives = Perspectives ?? DefaultPerspective;
            var currentPerspective = MenuManager.CurrentPerspective ?? typeof(IPerspective);
            // For example, with no current perspective the check uses IPerspective. An alias with
            // no perspectives, under a manager with none, falls back to IPerspective and is kept.
            // An alias limited to a type P is kept only while the current perspective is P or
            // derives from it.
            var menuItems =
                from a in MenuDefinition.CommandAliases()
                where (a.Perspectives ?? defaultPerspectives).Any(
                    p => p.IsAssignableFrom(currentPerspective))
                select CreateSubmenuItem(a);
            menuItems.ForEach(o => MenuControl.Items.Add(o));
            // The item is collapsed when no alias matches.
            if (MenuControl.Items.Count == 0)
            {
                MenuControl.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        protected override void OnPerspectiveChanged(object sender, PerspectiveEventArgs e)
        {
            base.OnPerspectiveChanged(sender, e);
            UpdateMenuItems();
        }

        public override void Invalidate()
        {
            base.Invalidate();
            // Before Attach there is no control to fill, so the rebuild is skipped.
            if (MenuControl == null) return;
            UpdateMenuItems();
        }

        public override bool DefaultItemVisibility
        {
            get
            {
                return false;
            }
        }
    }
}
