namespace Obsidian.UI.LongOperation
{
	public interface ILongOperationView
	{
	}
}
