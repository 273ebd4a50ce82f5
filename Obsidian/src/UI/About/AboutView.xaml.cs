using Obrivan.Core;

namespace Obsidian.UI.About
{
	public partial class AboutView : DialogWindow, IAboutView
	{
		public AboutView()
		{
			InitializeComponent();
		}
	}
}
