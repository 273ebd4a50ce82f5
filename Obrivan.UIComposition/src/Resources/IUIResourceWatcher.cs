/*
 * Declares one parameterless callback named for a resource change.
 */
namespace Obrivan.UIComposition.Resources
{
    public interface IUIResourceWatcher
    {
        void OnResourceChanged();
    }
}
