/*
 * Starts the application with Unity: it resolves MainWindow as the shell, lists three modules in a
 * catalog, and initializes and shows the shell once the modules have been initialized.
 */
using Obrivan.UIComposition;
using Microsoft.Practices.Composite.Modularity;
using Microsoft.Practices.Composite.UnityExtensions;
using Unity;
using System.ComponentModel;
using System.Windows;

namespace Obsidian
{
    public class ObsidianBootstrapper : UnityBootstrapper
    {
        private MainWindow _shell;
        /// <summary>
        /// The resolved window is stored in Shell so that InitializeModules can reach it later.
        /// </summary>
        protected override DependencyObject CreateShell()
        {
            return Shell = Container.Resolve<MainWindow>();
        }

        /// <summary>
        /// The modules are added in this order: the Unity registrations, then services, then UI.
        /// </summary>
        protected override IModuleCatalog GetModuleCatalog()
        {
            var catalog = new ModuleCatalog();

            catalog.AddModule(typeof(Modules.UnityModule));
            catalog.AddModule(typeof(Modules.ServicesModule));
            catalog.AddModule(typeof(Modules.UIModule));

            return catalog;
        }

        /// <summary>
        /// base.InitializeModules runs first, so the shell is initialized and shown only after
        /// every module in the catalog has been initialized.
        /// </summary>
        protected override void InitializeModules()
        {
            base.InitializeModules();
            Shell.InitializeShell();
            Shell.Show();
        }

        public MainWindow Shell
        {
            get { return _shell; }
            set { _shell = value; }
        }
    }
}
