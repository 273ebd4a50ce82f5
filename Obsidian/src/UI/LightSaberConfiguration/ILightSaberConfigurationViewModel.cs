using Obrivan.UIComposition.Commanding;

namespace Obsidian.UI.LightSaberConfiguration
{
	/// <summary>
	/// The motion, impact and lockup settings of the selected configuration.
	/// </summary>
	public interface ILightSaberConfigurationViewModel
	{
		bool HasConfig { get; }

		int LockupFlashTime { get; set; }

		byte MotionThreshold { get; set; }

		byte MotionIntegrationTime { get; set; }

		byte ImpactThreshold { get; set; }

		byte ImpactDebouncingTime { get; set; }

		byte MinimumTimeBetweenImpacts { get; set; }

		bool EnableLockup { get; set; }

		bool EnableFlashOnCrash { get; set; }

		IManagedCommand LoadDefaultConfiguration { get; }

		IManagedCommand WriteParameters { get; }
	}

	public interface ILightSaberConfigurationView
	{
	}
}
