namespace Obsidian.Modules
{
	/// <summary>
	/// The main toolbar: toolbar buttons and controls name it as their ToolBar.
	/// </summary>
	public interface IToolbar
	{
	}

	/// <summary>
	/// Context of the views other views create and host themselves (the file explorer and the
	/// light saber configuration inside the light saber view).
	/// </summary>
	public interface IUIParts
	{
	}

	/// <summary>
	/// Context of the elements shown in the main window's extra toolbar row.
	/// </summary>
	public interface IExtraToolbar
	{
	}
}
