/*
 * Holds the per-user start folder that Form1.OnLoad opens in its first tab, with C:\ when none is
 * saved.
 */
using System.Configuration;

namespace BrightExplorer.Properties
{
	public sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		[UserScopedSetting]
		[DefaultSettingValue(@"C:\")]
		public string strFirstPath
		{
			get { return (string)this["strFirstPath"]; }
			set { this["strFirstPath"] = value; }
		}
	}
}
