/*
 * Declares a context menu definition that checks its compatibility with a given
 * ContextMenuManager.
 */
namespace Obrivan.UIComposition.ContextMenus
{
    public interface IContextMenuDefinition
    {
        bool IsCompatible(ContextMenuManager manager);
    }
}
