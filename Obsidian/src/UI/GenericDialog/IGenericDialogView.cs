namespace Obsidian.UI.GenericDialog
{
	public interface IGenericDialogView
	{
	}
}
