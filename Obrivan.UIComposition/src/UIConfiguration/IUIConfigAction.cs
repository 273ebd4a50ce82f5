/*
 * Declares a UI configuration step that runs against a Unity container.
 */
using Unity;
using Obrivan.UIComposition.Shortcuts;

namespace Obrivan.UIComposition.UIConfiguration
{
    public interface IUIConfigAction
    {
        void Run(IUnityContainer unityContainer);
    }
}
