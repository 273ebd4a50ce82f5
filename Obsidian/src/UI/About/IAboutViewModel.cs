using Obrivan.Core;

namespace Obsidian.UI.About
{
	/// <summary>
	/// The About dialog.
	/// </summary>
	public interface IAboutViewModel : IDialogViewModel
	{
	}

	public interface IAboutView
	{
	}
}
