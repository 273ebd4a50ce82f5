using System.Windows.Controls;

namespace Obsidian.ToolbarElements.ConnectionButton
{
	public partial class ConnectionButtonView : UserControl, IConnectionButtonView
	{
		public ConnectionButtonView()
		{
			InitializeComponent();
		}
	}
}
