using System;

namespace Obrivan.CAL.Services
{
	/// <summary>
	/// A window DialogSvc shows, modally (IsDialog) or not; a WPF Window provides all but IsDialog.
	/// </summary>
	public interface IDialogView
	{
		bool IsDialog { get; set; }

		bool? ShowDialog();

		void Show();

		event EventHandler Closed;
	}
}
