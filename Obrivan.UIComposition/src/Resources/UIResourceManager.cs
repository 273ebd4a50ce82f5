using System.Collections.Generic;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Resources
{
    /// <summary>
    /// Holds one resource provider per category ("Text", images...). A provider registered for a
    /// category that already has one is chained in front of it: names it does not know are asked of
    /// the earlier provider.
    /// </summary>
    public class UIResourceManager
    {
        private readonly Dictionary<string, IUIResourceProvider> providers = new Dictionary<string, IUIResourceProvider>();

        public void RegisterChainedProvider(string category, IUIResourceProvider provider)
        {
            category.AssertParameterNotNull("category");
            provider.AssertParameterNotNull("provider");
            IUIResourceProvider previous;
            if (providers.TryGetValue(category, out previous))
            {
                provider.BaseResourceProvider = previous;
            }
            providers[category] = provider;
        }

        /// <summary>
        /// The provider of the category, or null when none is registered.
        /// </summary>
        public IUIResourceProvider GetResourceProvider(string category)
        {
            IUIResourceProvider provider;
            providers.TryGetValue(category ?? "", out provider);
            return provider;
        }
    }
}
