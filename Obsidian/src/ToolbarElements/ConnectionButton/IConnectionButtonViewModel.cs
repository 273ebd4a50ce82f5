using Obrivan.UIComposition.Commanding;

namespace Obsidian.ToolbarElements.ConnectionButton
{
	/// <summary>
	/// The connect / disconnect button: the command it runs now, its tooltip and its image.
	/// </summary>
	public interface IConnectionButtonViewModel
	{
		IManagedCommand CurrentCommand { get; }

		string Tooltip { get; }

		object Image { get; }
	}

	public interface IConnectionButtonView
	{
	}
}
