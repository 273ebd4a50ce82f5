using System.Collections;
using System.Collections.Generic;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Resources
{
    /// <summary>
    /// Providers by category that a module registers together, each chained in front of the
    /// category's provider in the container's UIResourceManager.
    /// </summary>
    public class ChainedResourceProviderCollection : IEnumerable<KeyValuePair<string, IUIResourceProvider>>
    {
        /// <summary>
        /// A list rather than a dictionary, so one category can take several providers and the
        /// order of adding is kept.
        /// </summary>
        private readonly List<KeyValuePair<string, IUIResourceProvider>> providers = new List<KeyValuePair<string, IUIResourceProvider>>();

        public void Add(string category, IUIResourceProvider provider)
        {
            providers.Add(new KeyValuePair<string, IUIResourceProvider>(category, provider));
        }

        /// <summary>
        /// Providers are chained in the order they were added. The container must not be null and
        /// must resolve a UIResourceManager.
        /// </summary>
        public void RegisterAll(IUnityContainer container)
        {
            var resourceManager = container.AssertParameterNotNull("container").Resolve<UIResourceManager>();
            providers.ForEach(p => resourceManager.RegisterChainedProvider(p.Key, p.Value));
        }

        public IEnumerator<KeyValuePair<string, IUIResourceProvider>> GetEnumerator()
        {
            return providers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
