/*
 * Extends WPF's ICommand with metadata ownership, a manual CanExecuteChanged trigger, registration
 * with a UICommandManager, and an untyped wrapper factory.
 */
using System;
using System.Windows.Input;

namespace Obrivan.UIComposition.Commanding
{
    public interface IManagedCommand : ICommand, IMetadataOwner
    {
        void RaiseCanExecuteChanged();

        IManagedCommand CreateCommandWrapper(Func<object, object> parameterSelector, Func<object, bool> canExecuteExtraHandler = null);

        void Register(UICommandManager commandManager);
    }
}
