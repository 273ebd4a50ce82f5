/*
 * Extends the base view-model creation for a config screen. After the base class resolves a view
 * model or reclaims one from its weak reference, it fills in the TInterface configuration, the
 * interface type, and the loader returned by registering that interface with the container's
 * configuration manager.
 */
using Obrivan.UIComposition.Paneling.Definitions;
using Unity;

namespace Obrivan.UIComposition.Config
{
    /// <summary>
    /// Out of the box implementation of a config screen.
    /// </summary>
    public class DefaultConfigRuntimeInfo<TInterface> : UIElementRuntimeInfo where TInterface : class, IConfiguration
    {
        public DefaultConfigRuntimeInfo(IUnityContainer unityContainer, UIElementDefinition uiElementDefinition, IUIElementManager containerManager):base(unityContainer, uiElementDefinition, containerManager) 
        {
        }

		protected override object CreateViewModel(object reclaimedViewModel)
		{
            var vm = (IDefaultConfigViewModel)base.CreateViewModel(reclaimedViewModel);

            // The manager is resolved on every call, so a reclaimed view model also gets its
            // Config and loader set again.
            var manager = UnityContainer.Resolve<IConfigurationManager>();
            vm.Config = manager.GetConfiguration<TInterface>();
		    vm.ConfigInterface = typeof (TInterface);
		    vm.ConfigLoader = manager.RegisterConfigurationInterface<TInterface>();
			return vm;
		}
    }
}
