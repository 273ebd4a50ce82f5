using Obrivan.UIComposition;

namespace Obsidian
{
	/// <summary>
	/// Perspective of the sound board (light saber) device: the sound tree and its configuration.
	/// </summary>
	public interface ILightSaberPerspective : IPerspective
	{
	}

	/// <summary>
	/// Perspective of the LED driver device: the LED pulses and colours.
	/// </summary>
	public interface ILedPerspective : IPerspective
	{
	}
}
