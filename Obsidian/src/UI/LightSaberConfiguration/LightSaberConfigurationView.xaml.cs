using System.Windows.Controls;

namespace Obsidian.UI.LightSaberConfiguration
{
	public partial class LightSaberConfigurationView : UserControl, ILightSaberConfigurationView
	{
		public LightSaberConfigurationView()
		{
			InitializeComponent();
		}
	}
}
