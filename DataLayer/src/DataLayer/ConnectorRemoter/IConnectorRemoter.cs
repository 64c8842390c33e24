/*
 * Declares a one-method contract, tagged with a fixed interop Guid, that runs a user's request and
 * returns its result as a string.
 */
namespace DataLayer.ConnectorRemoter
{
	using System.Runtime.InteropServices;

	/// <summary>
	/// Summary description for IConnectorRemoter.
	/// </summary>
	[GuidAttribute("3C3068EB-EC1B-4f8c-9A66-701B6949DBFD")]
	public interface IConnectorRemoter
	{
		/// <summary>
		/// The request content, request type and mail server name all travel as plain strings
		/// alongside the user id.
		/// </summary>
		string Execute(string userId, string contentXML, string requestType, string mailServerName);
	}
}
