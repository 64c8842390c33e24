using System.Runtime.InteropServices;
using System.Data.SqlClient;
using System.IO;

using fwDBRouting = fwDBRoutingNET.DBRoutingClass;
using POConfig;

using PODirectory;

namespace Framework.Directory
{
	/// <summary>
	///  IDirectoryQuery - provides the base COM interface that implements the IDirectoryQuery interfaces, including querying for the user's firstname and lastname.
	/// </summary>
	[GuidAttribute("1C332DA8-D285-46b3-B1B5-ECB9713212FC")]
	public interface IDirectoryQuery
	{
		/// <summary>
		/// Get's an array of information for a user (first name, last name and provisioning parameters)
		/// </summary>
		/// <param name="hostUserID">The host's directory ID for a user</param>
		/// <returns>An array of strings, read: "strKey" + "|#|" + "strValue"</returns>
		string[] GetUserData(string hostUserID);	
	}
}
