using Obrivan.CAL.Services;
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.ContextMenus;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition.Resources;
using Obrivan.UIComposition.Shortcuts;
using Obrivan.UIComposition.Shortcuts.UserGesture;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Modularity;
using Unity;
using Unity.Lifetime;
using System.Windows;

namespace Obsidian.Modules
{
    /// <summary>
    /// First module in the catalog, so these registrations are in place before the other modules
    /// resolve anything.
    /// </summary>
    public class UnityModule : IModule
    {
        /// <summary>
        /// Base Container which is configured by the this module to contain the items required for dependency solving and resulution. 
        /// </summary>
        public IUnityContainer Container { get; private set; }

        /// <summary>
        /// The container is supplied by the bootstrapper through constructor injection.
        /// </summary>
        public UnityModule(IUnityContainer unityContainer)
        {
            Container = unityContainer;
        }

        /// <summary>
        ///     Method puts all the default configuration for the applications UI Shell and Controller.
        ///
        /// </summary>
        public void Initialize()
        {
            // Register the Composite EventAggregator in the unity container
            Container.RegisterType<IEventAggregator, UnityEventAggregator>(new ContainerControlledLifetimeManager());


            // UI Manager. for creating the applications UI
            Container.RegisterType<UIDefinitionManager>(new ContainerControlledLifetimeManager());

            // Menu definition
            Container.RegisterType<MenuDefinitionManager>(new ContainerControlledLifetimeManager());

            // Context menu definition
            Container.RegisterType<ContextMenuDefinitionManager>(new ContainerControlledLifetimeManager());

            // Command Manager
            Container.RegisterType<UICommandManager>(new ContainerControlledLifetimeManager());

            // Shortcut Manager
            Container.RegisterType<ShortcutDefinitionManager>(new ContainerControlledLifetimeManager());

            // Dialog Service
            Container.RegisterType<IDialogSvc, DialogSvc>(new ContainerControlledLifetimeManager());

            // Assembly init service
            Container.RegisterType<IObjectInitializationService, ObjectInitializationService>
                (new ContainerControlledLifetimeManager());

            // Resource Manager
            Container.RegisterType<UIResourceManager>(new ContainerControlledLifetimeManager());

            // User Gesture sequencer
            Container.RegisterType<IUserGestureSequencer, UserGestureSequencer>(new ContainerControlledLifetimeManager());

            // Resolving here, after all registrations, yields the single container-held instance
            // that later resolutions of the interface will share.
            var service = Container.Resolve<IObjectInitializationService>();

            // Command initializers must be registered before the command containers are resolved,
            // or their attributed commands would not be wired.
            service.RegisterInitializer(new CommandInitProvider());

            // The resource manager is a container singleton, so both resource keys below point at
            // one shared instance.
            var resourceManager = Container.Resolve<UIResourceManager>();
            // Added under the type key and again under the type name so either lookup style finds
            // it; Add throws if a key already exists, so this runs once per application.
            Application.Current.Resources.Add(typeof(UIResourceManager), resourceManager);
            Application.Current.Resources.Add(typeof(UIResourceManager).Name, resourceManager);
        }
    }
}
