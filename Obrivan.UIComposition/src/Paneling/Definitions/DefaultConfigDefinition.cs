/*
 * Defines a configuration panel that uses the shared default view model and view interfaces,
 * parameterized by the configuration interface it shows.
 */
using System.Windows;
using Obrivan.UIComposition.Config;
using Unity;

namespace Obrivan.UIComposition.Paneling.Definitions
{
    public class DefaultConfigDefinition<TInterface> : ConfigDefinition 
    where TInterface:class, IConfiguration
    {
        /// <summary>
        /// The category, name and optional metadata pass through unchanged, paired with
        /// IDefaultConfigViewModel and IDefaultConfigView.
        /// </summary>
        public DefaultConfigDefinition(string category, string name, MetadataCollection metadata = null) : base(category, name, metadata, typeof(IDefaultConfigViewModel),null, typeof(IDefaultConfigView), null) {}
        protected override Obrivan.UIComposition.Paneling.Definitions.UIElementRuntimeInfo CreateRuntimeInfo(IUIElementManager manager, object viewModel, object view)
        {
            // The viewModel and view arguments go unused; the runtime info is built from the
            // container, this definition and the manager.
            return new DefaultConfigRuntimeInfo<TInterface>(UnityContainer, this, manager);
        }
    }


}
