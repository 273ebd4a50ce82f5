using System.Configuration;

namespace Obrivan.CAL.Services
{
	/// <summary>
	/// User settings of DialogSvc: the ids of the ignorable message boxes the user chose not to see
	/// again, comma separated.
	/// </summary>
	public sealed class DialogSettings : ApplicationSettingsBase
	{
		private static readonly DialogSettings defaultInstance = (DialogSettings)Synchronized(new DialogSettings());

		public static DialogSettings Default
		{
			get { return defaultInstance; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string IgnoredSaveSolutionDialogs
		{
			get { return (string)this["IgnoredSaveSolutionDialogs"]; }
			set { this["IgnoredSaveSolutionDialogs"] = value; }
		}
	}
}
