/*
 * A view model for the About dialog. Validation and cancel validation always succeed,
 * subscriptions to RequestCloseEvent are ignored, and NavigateTo opens its parameter through the
 * shell.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using Obrivan.CAL.Services;
using Obrivan.Core;
using Obrivan.UIComposition.Commanding;
namespace Obsidian.UI.About
{
    class AboutViewModel : ObservableObject, IAboutViewModel
    {
        public AboutViewModel(IObjectInitializationService initSvc)
        {
            initSvc.Initialize(this);
        }

        public Func<bool> Validate
        {
            get;
            set;
        }

        public ICommand NavigateTo
        {
            // Every read builds a fresh command. The parameter must be a string, or the cast
            // throws when the command runs.
            get { return new ManagedCommand() { CanExecuteHandler = _ => true, ExecuteHandler = o => Process.Start(new ProcessStartInfo((string)o) { UseShellExecute = true }) }; }
        }

        public event EventHandler<RequestCloseEventArgs> RequestCloseEvent
        {
            // Both accessors are empty, so handlers are never stored and the event never fires.
            add
            {
            }
            remove
            {
            }
        }

        public bool DoValidation()
        {
            return true;
        }

        public bool DoCancelValidation()
        {
            return true;
        }
    }
}
