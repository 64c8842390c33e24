// Stand-in for the mail store's session cache component (fwCacheHelperCom) and the mail store,
// which can't be had. The cache is a folder (appSettings CacheFolder) with one file per cache id,
// shared with the front ends that fill it; a logged-on session is a file named after its server.
using System;
using System.Configuration;
using System.IO;

namespace fwCacheHelperCom
{
	internal class CacheFolder
	{
		internal static string PathOf(string name)
		{
			return Path.Combine(ConfigurationManager.AppSettings["CacheFolder"], name);
		}
	}

	public class StoreInfoClass
	{
		/// <summary>
		/// Name of the mail store's server: this machine.
		/// </summary>
		public string GetExServerName()
		{
			return Environment.MachineName;
		}
	}

	public class CacheHelperClass
	{
		private string sessionFile = null;

		/// <summary>
		/// Keeps a logged-on session to serverName until Logoff.
		/// </summary>
		public void Logon(ref string serverName)
		{
			sessionFile = CacheFolder.PathOf(serverName + ".logon");
			File.WriteAllText(sessionFile, DateTime.Now.ToString("s"));
		}

		public void Logoff()
		{
			if (sessionFile != null)
				File.Delete(sessionFile);
			sessionFile = null;
		}
	}

	public class CacheCleanerClass
	{
		/// <summary>
		/// Drops the cached connection with that cache id; a cache id with no file is no error.
		/// </summary>
		public void RemoveCachedConnection(int cacheId, string userName, string remoteConnector)
		{
			File.Delete(CacheFolder.PathOf(cacheId.ToString()));
		}
	}
}
