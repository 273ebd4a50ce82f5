using Obsidian.UI.LongOperation;

namespace Obsidian.UI.WriteFilesOperation
{
	/// <summary>
	/// The progress dialog of writing the sound files, with the switch for checking the written data.
	/// </summary>
	public interface IWriteFilesOperationViewModel : ILongOperationViewModel
	{
		bool CheckCrcs { get; set; }
	}

	public interface IWriteFilesOperationView
	{
	}
}
