using Obrivan.Core;

namespace Obsidian.UI.LongOperation
{
	public partial class LongOperationView : DialogWindow, ILongOperationView
	{
		public LongOperationView()
		{
			InitializeComponent();
		}
	}
}
