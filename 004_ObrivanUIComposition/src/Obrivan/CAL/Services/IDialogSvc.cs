using System.Windows;
using Obrivan.UIComposition.Paneling.Definitions;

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

		MessageBoxResult ShowIgnorableMessageBox(string messageBoxText,
		                                         string messageBoxId,
		                                         string IgnoredCheckBoxText,
		                                         string caption = null,
		                                         MessageBoxButton button = MessageBoxButton.OK,
		                                         MessageBoxImage icon = MessageBoxImage.None,
		                                         MessageBoxResult defaultMessageBoxResult = MessageBoxResult.OK);

		bool? ShowDialog<TViewModel>(TViewModel viewModel = null) where TViewModel : class;

		bool ResetIgnoredDialogBoxes();

		bool GetIgnorableDialogState(string messageBoxId);

		void SetIgnorableDialogState(string messageBoxId, bool value);

		bool DisableMessageBox { get; set; }

		bool DisableAllDialogs { get; set; }

		void Show(IDialogView view);

		UIElementRuntimeInfo CreateRuntimeObject<TViewModel>(TViewModel viewModel = null) where TViewModel : class;

		IDialogView CreateWindow<TViewModel>(TViewModel viewModel = null) where TViewModel : class;

		IDialogView Show<TViewModel>(TViewModel viewModel = null) where TViewModel : class;
	}
}
