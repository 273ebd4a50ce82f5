namespace Obsidian.UI.DeviceInformation
{
	/// <summary>
	/// What the connected device reports about itself.
	/// </summary>
	public interface IDeviceInformationViewModel
	{
		string HardwareId { get; }

		string FirmawareId { get; }

		string SerialNumber { get; }

		string SecurityKey { get; }

		string UID { get; }

		string Overdrive { get; }

		string VBat { get; }

		bool IsLEDDevice { get; }

		bool IsSoundDevice { get; }
	}

	public interface IDeviceInformationView
	{
	}
}
