namespace Obsidian.Services
{
	/// <summary>
	/// One progress notice of a long operation: the percentage done and the text of the current step.
	/// </summary>
	public class ProgressReport
	{
		public double Progress { get; set; }

		public string CurrentStep { get; set; }
	}
}
