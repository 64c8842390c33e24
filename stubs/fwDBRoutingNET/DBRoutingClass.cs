// Stand-in for the framework's database routing component (fwDBRoutingNET), which is not in
// this repository. The connection strings come from the running program's appSettings.
using System.Configuration;

namespace fwDBRoutingNET
{
	public class DBRoutingClass
	{
		/// <summary>
		/// Connection string of the session database with that number (appSettings SessionConnection1, ...).
		/// </summary>
		public string GetSessionConnection(int sessionDb)
		{
			return ConfigurationManager.AppSettings["SessionConnection" + sessionDb];
		}

		/// <summary>
		/// Connection string of the directory database (appSettings DirectoryConnection).
		/// </summary>
		public string GetDirectoryConnection()
		{
			return ConfigurationManager.AppSettings["DirectoryConnection"];
		}
	}
}
