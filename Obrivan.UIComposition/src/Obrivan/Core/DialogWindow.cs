using System;
using System.ComponentModel;
using System.Windows;
using Obrivan.CAL.Services;

namespace Obrivan.Core
{
	/// <summary>
	/// Base window of the dialogs DialogSvc shows. It closes when its IDialogViewModel asks to, with
	/// the requested result, and closes only when the view model validates that result.
	/// DialogTitle, set on a view that is no window itself, becomes the title of the window that
	/// wraps it.
	/// </summary>
	public class DialogWindow : Window, IDialogView
	{
		public static readonly DependencyProperty DialogTitleProperty =
			DependencyProperty.RegisterAttached("DialogTitle", typeof(string), typeof(DialogWindow), new PropertyMetadata(null));

		public static string GetDialogTitle(UIElement element)
		{
			return (string)element.GetValue(DialogTitleProperty);
		}

		public static void SetDialogTitle(UIElement element, string value)
		{
			element.SetValue(DialogTitleProperty, value);
		}

		public DialogWindow()
		{
			DataContextChanged += OnDataContextChanged;
		}

		public bool IsDialog { get; set; }

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var oldViewModel = e.OldValue as IDialogViewModel;
			if (oldViewModel != null)
				oldViewModel.RequestCloseEvent -= OnRequestClose;
			var newViewModel = e.NewValue as IDialogViewModel;
			if (newViewModel != null)
				newViewModel.RequestCloseEvent += OnRequestClose;
		}

		private void OnRequestClose(object sender, RequestCloseEventArgs e)
		{
			// DialogResult can only be set on a window shown modally; setting it closes the window.
			if (IsDialog && e.ReturnValue != null)
				DialogResult = e.ReturnValue;
			else
				Close();
		}

		/// <summary>
		/// An accepting result needs DoValidation, any other result DoCancelValidation, or the
		/// window stays open.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			var viewModel = DataContext as IDialogViewModel;
			if (viewModel != null)
			{
				var valid = IsDialog && DialogResult == true ? viewModel.DoValidation() : viewModel.DoCancelValidation();
				if (!valid)
					e.Cancel = true;
			}
			base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			var viewModel = DataContext as IDialogViewModel;
			if (viewModel != null)
				viewModel.RequestCloseEvent -= OnRequestClose;
			base.OnClosed(e);
		}
	}
}
