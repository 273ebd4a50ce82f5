/*
 * Base for modules: on initialization, it collects five kinds of UI definitions from overridable
 * methods and registers each kind with a manager resolved from the shared container. Subclasses
 * override only the methods they need, and the rest contribute empty collections.
 */
using Obrivan.Data;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition.Paneling;
using Microsoft.Practices.Composite.Modularity;
using Unity;

namespace Obrivan.UIComposition
{
    public class ModuleBase : IModule
    {
        public IUnityContainer Container { get; set; }
        public ModuleBase(IUnityContainer container)
        {
            Container = container;
        }
        /// <summary>
        /// Registration order is panels, toolbars, commands, menus, then status bar panels. Panels,
        /// toolbars and status bar panels share one definition manager, while commands and menus
        /// each have their own.
        /// </summary>
        public virtual void Initialize()
        {
            GetPanels().RegisterAll(Container.Resolve<UIDefinitionManager>());
            GetToolBars().RegisterAll(Container.Resolve<UIDefinitionManager>());
            GetCommands().RegisterAll(Container.Resolve<UICommandManager>());
            GetMenus().RegisterAll(Container.Resolve<MenuDefinitionManager>());
            GetStatusBarPanels().RegisterAll(Container.Resolve<UIDefinitionManager>());
        }

        /// <summary>
        /// Each of these defaults returns an empty collection, so registering it adds nothing.
        /// </summary>
        public virtual UIDefinitionCollection GetPanels()
        {
            return new UIDefinitionCollection(null, null, null, null);
        }

        public virtual UIDefinitionCollection GetToolBars()
        {
            return new UIDefinitionCollection(null, null, null, null);
        }

        public virtual CommandDefinitionCollection GetCommands()
        {
            return new CommandDefinitionCollection(null);
        }

        public virtual MenuDefinitionCollection GetMenus()
        {
            return new MenuDefinitionCollection(null, null, null);
        }
        public virtual UIDefinitionCollection GetStatusBarPanels()
        {
            return new UIDefinitionCollection(null, null, null, null);
        }
    }
}
