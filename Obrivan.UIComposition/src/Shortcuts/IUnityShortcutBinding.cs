/*
 * Declares a single settable Unity container property that implementers must expose.
 */
using Unity;

namespace Obrivan.UIComposition.Shortcuts
{
    public interface IUnityShortcutBinding
    {
        IUnityContainer UnityContainer { get; set; }
    }
}
