using System.Windows.Controls;

namespace Obsidian.UI.Laser
{
	public partial class LaserView : UserControl, ILaserView
	{
		public LaserView()
		{
			InitializeComponent();
		}
	}
}
