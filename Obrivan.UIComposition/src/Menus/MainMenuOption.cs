/*
 * Publishes a managed command as a main-menu entry. When an owner registers, any definition this
 * instance registered before is withdrawn, then a new menu definition is built from the command
 * and the path, perspective, context and panel properties, and registered with the container's
 * MenuDefinitionManager. The stored MenuDefinition is the object that Overridden later
 * unregisters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.UIComposition.Commanding;
using Unity;
using Obrivan.Utils;
using Obrivan.Data;
using System.Windows;

namespace Obrivan.UIComposition.Menus
{
    public class MainMenuOption : CommandMetadata
    {
        public override void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            // A definition left from an earlier owner is unregistered first, so this instance
            // keeps just one registration.
            if (MenuDefinition != null)
                Overridden(container, newOwner);

            // The assignment stores the new definition before registering it, so Overridden can
            // later remove that same object; newOwner must be an IManagedCommand or the cast
            // throws.
            GetDefinitionManager(container)
                .RegisterMenuDefinition(MenuDefinition = CreateMenuDefinition((IManagedCommand)newOwner));
        }

        protected virtual MenuDefinitionManager GetDefinitionManager(IUnityContainer container)
        {
            // The container is checked for null before resolving the manager.
            return container.AssertParameterNotNull("container").Resolve<MenuDefinitionManager>();
        }

        public override void Overridden(IUnityContainer container, object oldOwner)
        {
            GetDefinitionManager(container).UnregisterMenuDefinition(MenuDefinition);
        }

        protected MenuDefinitionBase MenuDefinition
        {
            get;
            private set;
        }

        public virtual MenuDefinitionBase CreateMenuDefinition(IManagedCommand cmd)
        {
            return new MenuDefinition
            {
                Command = cmd.AssertParameterNotNull("cmd"),
                Header = (DisplayName ?? MenuPath.Last().Name),
                MenuPath = MenuPath,
                Perspectives = Perspectives,
                Context = Context,
                PanelViewModel = PanelViewModel,
                ToolTip = cmd.Metadata.GetValue<ToolTip, string>(t => t.DisplayText)
            };
        }

        /// <summary>
        /// Lets one command carry more than one instance of this metadata.
        /// </summary>
        public override bool SupportsMultiple
        {
            get { return true; }
        }

        public MenuPath MenuPath
        {
            get;
            set;
        }

        public IEnumerable<Type> Perspectives
        {
            get;
            set;
        }

        public Type Context
        {
            get;
            set;
        }

        public Type PanelViewModel
        {
            get;
            set;
        }

        public string DisplayName 
        {   get; 
            set; 
        }

        public override object Clone()
        {
            return this.CloneByProperties<MainMenuOption>();
        }
    }
}
