using Obrivan.Core;

namespace Obsidian.UI.WriteFilesOperation
{
	public partial class WriteFilesOperationView : DialogWindow, IWriteFilesOperationView
	{
		public WriteFilesOperationView()
		{
			InitializeComponent();
		}
	}
}
