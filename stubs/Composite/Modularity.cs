// Stands in for Prism v2 "Composite" (Microsoft.Practices.Composite.dll and
// Microsoft.Practices.Composite.UnityExtensions.dll): modules, the module catalog and the Unity
// bootstrapper that starts the shell.
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Practices.Composite.Modularity;
using Unity;

namespace Microsoft.Practices.Composite.Modularity
{
    public interface IModule
    {
        void Initialize();
    }

    public interface IModuleCatalog
    {
        /// <summary>
        /// The module types in the order they were added.
        /// </summary>
        IEnumerable<Type> Modules { get; }
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> modules = new List<Type>();

        public IEnumerable<Type> Modules
        {
            get { return modules; }
        }

        public ModuleCatalog AddModule(Type moduleType)
        {
            if (moduleType == null)
                throw new ArgumentNullException("moduleType");
            modules.Add(moduleType);
            return this;
        }
    }
}

namespace Microsoft.Practices.Composite.UnityExtensions
{
    public abstract class UnityBootstrapper
    {
        public IUnityContainer Container { get; private set; }

        public void Run()
        {
            Container = new UnityContainer();
            Container.RegisterInstance<IUnityContainer>(Container);
            CreateShell();
            InitializeModules();
        }

        protected abstract DependencyObject CreateShell();

        protected virtual IModuleCatalog GetModuleCatalog()
        {
            return new ModuleCatalog();
        }

        /// <summary>
        /// Builds each catalog module through the container, in catalog order, and initializes it.
        /// </summary>
        protected virtual void InitializeModules()
        {
            foreach (var moduleType in GetModuleCatalog().Modules)
            {
                var module = (IModule)Container.Resolve(moduleType);
                module.Initialize();
            }
        }
    }
}
