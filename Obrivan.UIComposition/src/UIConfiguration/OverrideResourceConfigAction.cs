/*
 * A configuration action that replaces one named resource in the resource provider for a category,
 * taking that provider from the UIResourceManager resolved from the Unity container.
 */
using Obrivan.UIComposition.Resources;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class OverrideResourceConfigAction : IUIConfigAction
    {
        public string Category { get; set; }
        public string ResourceName { get; set; }
        public object ResourceValue { get; set; }

        public void Run(IUnityContainer unityContainer)
        {
            IUIResourceProvider provider = unityContainer.AssertParameterNotNull("unityContainer").Resolve<UIResourceManager>().GetResourceProvider(Category);
            provider.OverrideResource(ResourceName, ProvideValue());
        }

        /// <summary>
        /// Run calls this once per run to get the value it passes on. Subclasses can override it to
        /// compute a value instead of returning the stored ResourceValue.
        /// </summary>
        protected virtual object ProvideValue()
        {
            return ResourceValue;
        }
    }
}
