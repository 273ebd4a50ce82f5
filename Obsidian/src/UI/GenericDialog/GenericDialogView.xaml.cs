using Obrivan.Core;

namespace Obsidian.UI.GenericDialog
{
	public partial class GenericDialogView : DialogWindow, IGenericDialogView
	{
		public GenericDialogView()
		{
			InitializeComponent();
		}
	}
}
