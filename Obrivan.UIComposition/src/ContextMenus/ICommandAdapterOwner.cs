/*
 * Declares an object that exposes one read-only ICommandAdapter instance.
 */
using Obrivan.UIComposition.Commanding;

namespace Obrivan.UIComposition.ContextMenus
{
    public interface ICommandAdapterOwner
    {
        ICommandAdapter CommandAdapter { get; }
    }
}
