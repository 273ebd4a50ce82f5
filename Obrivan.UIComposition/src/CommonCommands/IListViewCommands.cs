/*
 * Declares a command container that exposes a SelectAll command typed for list view models.
 */
using Obrivan.UIComposition.Commanding;
using Obrivan.Core;

namespace Obrivan.UIComposition.CommonCommands
{
    public interface IListViewCommands : ICommandContainer
    {
        IManagedCommand<IListViewModel> SelectAll { get; }
    }
}
