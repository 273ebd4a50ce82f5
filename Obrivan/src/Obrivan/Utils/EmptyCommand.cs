/*
 * A shared command that can never run: CanExecute always returns false, Execute does nothing, and
 * CanExecuteChanged subscriptions are discarded.
 */
using System;
using System.Windows.Input;

namespace Obrivan.Utils
{
	public class EmptyCommand : ICommand
	{
		public bool CanExecute(object parameter)
		{
			return false;
		}

		public event EventHandler CanExecuteChanged
		{
            add { } /* IGNORED*/
            remove { } /* IGNORED*/
		}

		public void Execute(object parameter)
		{
		}

		static EmptyCommand()
		{
			Instance = new EmptyCommand();
		}

		/// <summary>
		/// Set once by the static constructor; the private constructor keeps it the only instance.
		/// </summary>
		public static EmptyCommand Instance { get; private set; }

		private EmptyCommand()
		{
		}
	}
}
