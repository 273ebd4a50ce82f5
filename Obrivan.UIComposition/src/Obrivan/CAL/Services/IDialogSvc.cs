using System.Windows;

namespace Obrivan.CAL.Services
{
	/// <summary>
	/// Shows message boxes and the dialogs registered for view models (see DialogSvc).
	/// </summary>
	public interface IDialogSvc
	{
		MessageBoxResult ShowMessageBox(string messageBoxText, string caption = null,
		                                MessageBoxButton button = MessageBoxButton.OK,
		                                MessageBoxImage icon = MessageBoxImage.None);

		bool? ShowDialog<TViewModel>(TViewModel viewModel = null) where TViewModel : class;

		IDialogView CreateWindow<TViewModel>(TViewModel viewModel = null) where TViewModel : class;
	}
}
