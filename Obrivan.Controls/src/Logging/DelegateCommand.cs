/*
 * Adapts two parameterless delegates to WPF's ICommand: Execute runs the action and CanExecute
 * returns the predicate's result, with the command parameter ignored in both.
 */
using System;
using System.Windows.Input;

namespace Obrivan.Controls.Logging
{
    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other
    /// objects by invoking delegates.
	/// </summary>
	public class DelegateCommand : ICommand
	{
		public delegate void CommandDelegate();

		public delegate bool CommandCanExecuteDelegate();

		/// <summary>
		/// Neither delegate is null-checked here; a null one fails only when Execute or CanExecute
		/// later invokes it.
		/// </summary>
		public DelegateCommand(CommandDelegate commandDelegate, CommandCanExecuteDelegate canExecuteDelegate)
		{
			command = commandDelegate;
			canExecute = canExecuteDelegate;
		}

        public bool CanExecute(object parameter)
        {
            return canExecute();
        }

        /// <summary>
        /// Subscriptions are forwarded to CommandManager.RequerySuggested, so WPF requeries
        /// CanExecute on its own cues and this class never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

		public void Execute(object parameter)
		{
			command();
		}


		private readonly CommandDelegate command;
		private readonly CommandCanExecuteDelegate canExecute;
	}
}
