using Obrivan.Core;

namespace Obsidian.UI.ColorConfig
{
	public partial class ColorConfigView : DialogWindow, IColorConfigView
	{
		public ColorConfigView()
		{
			InitializeComponent();
		}
	}
}
