namespace Obsidian.Commands
{
	/// <summary>
	/// The command ids the [Command] attributes of the command container interfaces name, one type
	/// per command, grouped by container.
	/// </summary>
	public static class UiCommands
	{
		public static class ApplicationCommands
		{
			public sealed class ExitApplication { }
			public sealed class About { }
		}

		public static class FileCommands
		{
			public sealed class DefaultSolution { }
			public sealed class NewSolution { }
			public sealed class OpenSolution { }
			public sealed class SaveSolution { }
			public sealed class SaveAsSolution { }
		}

		public static class DeviceCommands
		{
			public sealed class DisconnectFromDevice { }
			public sealed class ConnectToDevice { }
			public sealed class DeviceInformation { }
			public sealed class DeviceConnection { }
			public sealed class ResetDevice { }
		}

		public static class HelpCommands
		{
			public sealed class SoundBoardWiring { }
			public sealed class LEDDriverWiring { }
			public sealed class ObsidianLauncherHelp { }
		}

		public static class CommandData
		{
			public sealed class Test { }
			public sealed class UpdateParameters { }
			public sealed class WriteParameters { }
			public sealed class WriteSoundFiles { }
			public sealed class LoadDefaultConfiguration { }
			public sealed class ReadLEDConfiguration { }
			public sealed class WriteLEDConfiguration { }
			public sealed class ReadColorSettings { }
			public sealed class WriteColorSettings { }
		}

		public static class LedCommands
		{
			public sealed class SetIdleHigh { }
			public sealed class SetIdleLow { }
			public sealed class SetImpactHigh { }
			public sealed class ApplyIdle { }
			public sealed class ApplyImpact { }
		}
	}
}
