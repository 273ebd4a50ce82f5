/*
 * Declares a bootstrapper that exposes its Unity container and has separate steps for module
 * registration and UI creation.
 */
using Unity;
using Obrivan.UIComposition.ToolBars;
using Obrivan.UIComposition.Extenders;

namespace Obrivan.UIComposition.UIConfiguration
{
    public interface IConfigurableUnityBootstrapper
    {
        IUnityContainer Container { get; }

        void PerformModuleRegistration();

        void CreateUI();
    }
}
