using System;

namespace Obrivan.Core
{
	/// <summary>
	/// A view model shown in a DialogWindow: it asks the window to close, and decides whether the
	/// window may close with an accepting or a cancelling result.
	/// </summary>
	public interface IDialogViewModel
	{
		event EventHandler<RequestCloseEventArgs> RequestCloseEvent;

		bool DoValidation();

		bool DoCancelValidation();
	}
}
