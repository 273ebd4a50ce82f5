/*
 * Default panel UI information that also records a docking content state.
 */
using AvalonDock;

namespace Obrivan.UIComposition.Paneling
{
	internal class AvalonDefaultPanelUIInformation : DefaultPanelUIInformation
	{
		public DockableContentState LastState { get; set; }
	}
}
