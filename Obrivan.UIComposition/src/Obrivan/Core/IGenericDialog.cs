using System.Windows;

namespace Obrivan.Core
{
	/// <summary>
	/// The view model of the generic message dialog DialogSvc shows for message boxes and in which
	/// it wraps views that are no dialog windows themselves.
	/// </summary>
	public interface IGenericDialog
	{
		MessageBoxButton Buttons { get; set; }

		MessageBoxImage Icon { get; set; }

		string Title { get; set; }

		object Content { get; set; }

		MessageBoxResult Result { get; set; }

		MessageBoxResult DefaultResult { get; set; }

		/// <summary>
		/// Identifies an ignorable message box; the user clears AlwaysShowDialog to stop seeing it.
		/// </summary>
		string MessageBoxId { get; set; }

		bool AlwaysShowDialog { get; set; }

		string IgnoredCheckBoxText { get; set; }
	}
}
