using System.Windows.Input;
using Obrivan.Core;

namespace Obsidian.UI.LightSaber
{
	/// <summary>
	/// The sound tree of the solution, with the file explorer and the configuration view it hosts.
	/// </summary>
	public interface ILightSaberViewModel : ITreeViewModel<object>
	{
		object FileManager { get; }

		object Config { get; }

		int MasterVolume { get; set; }

		bool EnableMasterVolumne { get; set; }

		int OccupiedSize { get; }

		int MaxSize { get; }

		string UsedAmountTooltip { get; }

		ICommand DoubleClick { get; }
	}

	public interface ILightSaberView
	{
	}
}
