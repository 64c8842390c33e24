using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// One copy of the sample configuration file per test run, named by global:hostconfigfile as
	/// POConfigFile reads it, and a local event log folder.
	/// </summary>
	internal static class TestConfig
	{
		internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
		internal static readonly string ConfigFile = Path.Combine(Folder, "POConfig.xml");
		internal static readonly string EventLogFolder = Path.Combine(Folder, "eventlog");

		static TestConfig()
		{
			Directory.CreateDirectory(Folder);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "POConfig.xml"), ConfigFile);
			Environment.SetEnvironmentVariable("global:hostconfigfile", ConfigFile);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
		}

		internal static void Init()
		{
		}

		/// <summary>
		/// Replaces the routing URL in the configuration file, writing the file in place.
		/// </summary>
		internal static void SetRoutingUrl(string url)
		{
			string text = File.ReadAllText(ConfigFile);
			int start = text.IndexOf("<mPimRoutingUrl>") + "<mPimRoutingUrl>".Length;
			int end = text.IndexOf("</mPimRoutingUrl>");
			// A write that meets the watcher's reload fails with a sharing violation: write again,
			// then give the reload time to finish.
			for (int i = 0; ; i++)
			{
				try
				{
					File.WriteAllText(ConfigFile, text.Substring(0, start) + url + text.Substring(end));
					break;
				}
				catch (IOException) when (i < 20)
				{
					Thread.Sleep(100);
				}
			}
			Thread.Sleep(500);
		}
	}
}
