namespace Obsidian.UI.ColorConfig
{
	public interface IColorConfigView
	{
	}
}
