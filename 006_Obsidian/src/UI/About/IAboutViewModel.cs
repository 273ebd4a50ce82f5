using System.Windows.Input;
using Obrivan.Core;

namespace Obsidian.UI.About
{
	/// <summary>
	/// The About dialog; NavigateTo opens the link it is given.
	/// </summary>
	public interface IAboutViewModel : IDialogViewModel
	{
		ICommand NavigateTo { get; }
	}

	public interface IAboutView
	{
	}
}
