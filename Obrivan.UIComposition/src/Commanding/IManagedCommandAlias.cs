/*
 * Declares a command that stands for another, which it exposes as BaseCommand.
 */
using System.Windows.Input;

namespace Obrivan.UIComposition.Commanding
{
    public interface IManagedCommandAlias : IManagedCommand, ICommand
    {
        IManagedCommand BaseCommand { get; }
    }
}
