// Stand-in for the framework's COM settings component (fwSystemSettingsNET), which is not in
// this repository. A setting is the machine's environment variable of that name.
using System;

namespace fwSystemSettingsNET
{
	public class SystemSettingsClass
	{
		/// <summary>
		/// Returns the environment variable named settingName, or "Unavailable" when it is missing.
		/// </summary>
		public string SettingGet(string settingName)
		{
			return Environment.GetEnvironmentVariable(settingName) ?? "Unavailable";
		}
	}
}
