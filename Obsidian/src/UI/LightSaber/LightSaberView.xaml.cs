using System.Windows.Controls;

namespace Obsidian.UI.LightSaber
{
	public partial class LightSaberView : UserControl, ILightSaberView
	{
		public LightSaberView()
		{
			InitializeComponent();
		}
	}
}
