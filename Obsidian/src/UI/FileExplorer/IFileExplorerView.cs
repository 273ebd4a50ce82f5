namespace Obsidian.UI.FileExplorer
{
	public interface IFileExplorerView
	{
	}
}
