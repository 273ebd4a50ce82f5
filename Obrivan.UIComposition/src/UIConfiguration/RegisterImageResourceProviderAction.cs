/*
 * Chains an image provider over the configured zip file into UIResourceManager under the action's
 * Category.
 */
using Unity;
using Obrivan.UIComposition.Resources;
using Obrivan.UIComposition.Resources.Providers;
using Obrivan.Utils;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class RegisterImageResourceProviderAction : RegisterResourceProvider
    {
        public override void Run(Unity.IUnityContainer unityContainer)
        {
            var provider = new ImagesFromZipFileResourceProvider(this.ResourceFile, ResourcePath + "/*", ResourcePath + "/");
            unityContainer.AssertParameterNotNull("unityContainer").Resolve<UIResourceManager>().RegisterChainedProvider(this.Category, provider);
        }
    }
}
