/*
 * The abstract base for configuration actions that register a resource provider for a category
 * from a resource file and path. Each subclass supplies its own Run.
 */
using Obrivan.UIComposition.Resources;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.UIConfiguration
{
    public abstract class RegisterResourceProvider : IUIConfigAction
    {
        public string Category { get; set; }
        public string ResourceFile { get; set; }
        public string ResourcePath { get; set; }
        public abstract void Run(IUnityContainer unityContainer);
    }
}
