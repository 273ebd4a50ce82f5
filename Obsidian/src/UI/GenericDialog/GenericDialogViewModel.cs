using System;
using System.Windows;
using System.Windows.Input;
using Obrivan.CAL.Services;
using Obrivan.Core;
using Obrivan.UIComposition.Commanding;
using Obsidian.Utils;

namespace Obsidian.UI.GenericDialog
{
	/// <summary>
	/// The message box DialogSvc shows: a text (or a view it wraps), the buttons MessageBoxButton
	/// names and, for an ignorable message, the check box that keeps showing it.
	/// </summary>
	public class GenericDialogViewModel : DialogViewModelBase, IGenericDialog
	{
		public GenericDialogViewModel(IObjectInitializationService initService)
			: base(initService)
		{
			AlwaysShowDialog = true;
		}

		public MessageBoxButton Buttons { get; set; }

		public MessageBoxImage Icon { get; set; }

		public string Title { get; set; }

		public object Content { get; set; }

		public MessageBoxResult Result { get; set; }

		public MessageBoxResult DefaultResult { get; set; }

		public string MessageBoxId { get; set; }

		public bool AlwaysShowDialog { get; set; }

		public string IgnoredCheckBoxText { get; set; }

		public bool IsIgnorable
		{
			get { return MessageBoxId != null; }
		}

		public bool HasOk
		{
			get { return Buttons == MessageBoxButton.OK || Buttons == MessageBoxButton.OKCancel; }
		}

		public bool HasYesNo
		{
			get { return Buttons == MessageBoxButton.YesNo || Buttons == MessageBoxButton.YesNoCancel; }
		}

		public bool HasCancel
		{
			get { return Buttons == MessageBoxButton.OKCancel || Buttons == MessageBoxButton.YesNoCancel; }
		}

		/// <summary>
		/// Its parameter names the MessageBoxResult of the pressed button; OK and Yes close the
		/// dialog as accepted.
		/// </summary>
		public ICommand Answer
		{
			get
			{
				return new ManagedCommand
				{
					CanExecuteHandler = _ => true,
					ExecuteHandler = p =>
					{
						Result = (MessageBoxResult)Enum.Parse(typeof(MessageBoxResult), (string)p);
						RaiseCloseRequest(Result == MessageBoxResult.OK || Result == MessageBoxResult.Yes);
					}
				};
			}
		}
	}
}
