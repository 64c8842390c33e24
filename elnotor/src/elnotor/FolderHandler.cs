/*
 * Serves folder listing requests. ExecuteQuery first has GetXmlData copy the request's child
 * elements into instance fields, then fills in paging defaults. It then uses the folder id to
 * choose an ElnoTorBTI COM class and returns the XML produced by its List or ListAll call. Every
 * failure is turned into a Formatter error reply instead of being thrown.
 */
using System;
using System.Xml;

namespace elnotor
{
	///////////////////////////////////////////////////////////////////////////
	// File: FolderHandler.cs
	// Description: Class file to Handler MS Exchange Folder Requests.
	///////////////////////////////////////////////////////////////////////////
	internal class FolderHandler: RequestHandler
	{
		//---------------------------------Constants-----------------------------------
		#region Xml 
		//---------------------------XML Node Constants-----------------------------
		internal const string DATA		= "Data";
		internal const string USER		= "User";
		internal const string FILTER    = "Filter";
		internal const string SUBFOLDERS= "SubFolders";
		internal const string SORT_BY   = "SortBy";
		internal const string START	    = "Start";
		internal const string COUNT		= "Count";
		/// <summary>
		/// Name of the optional attribute on the Filter element; GetXmlData maps its value to one
		/// of the SC_ codes.
		/// </summary>
		internal const string FILTER_TYPE = "filter-type"; // Store the filter type, 
		//------------------------------XML Typecode--------------------------------
		//--------------------------------------------------------------------------
		#endregion

		#region Key_
		internal const string ID_INBOX			= "INBOX";
		internal const string ID_UINBOX   		= "USERINBOX";
		internal const string ID_GAL			= "GAL";
		internal const string ID_CONTACTS		= "CONTACTS";
		internal const string ID_UCONTACTS		= "USERCONTACTS";
		internal const string ID_UCALENDAR		= "USERCALENDAR";
		internal const string ID_TASKS			= "TASKS";
		internal const string ID_UTASKS			= "USERTASKS";
		internal const string ID_NOTES			= "NOTES";


		// Filter Type
		internal const string GIVEN_NAME = "FIRST_NAME";
		internal const string SURNAME = "SURNAME";
		internal const string DISPLAY_NAME = "FULL_NAME";
		internal const string EMAIL_ADDRESS = "EMAIL";
		internal const string COMPANY_NAME = "COMPANY";
		internal const string CITY = "CITY";

		internal const string ATTACHMENT  = "";
		internal const string FROM		  = "";
		internal const string SUBJECT	  = ""; 
		internal const string DATE		  = "";

		// MAPI Search Keys
		internal const string CdoPR_SURNAME = @"&H3A11001E";	
		internal const string CdoPR_GIVEN_NAME = @"&H3A06001E";
		internal const string CdoPR_EMAIL_ADDRESS = @"&H3003001E";
		internal const string CdoPR_HOME_ADDRESS_CITY = @"&H3A59001E";
		internal const string CdoPR_LOCALITY = @"&H3A27001E";
		internal const string CdoPR_COMPANY_NAME = @"&H3A16001E";
		internal const string CdoPR_DISPLAY_NAME = @"&H3001001E";

		// New MAPI Search Keys (2007 IN)
		internal const string SC_SURNAME = @"201";
		internal const string SC_GIVEN_NAME = @"200";
		internal const string SC_EMAIL_ADDRESS = @"220";
		internal const string SC_LOCALITY = @"205";
		internal const string SC_COMPANY_NAME = @"223";
		internal const string SC_DISPLAY_NAME = @"225";
		//------------------------------XML Typecode--------------------------------
		//--------------------------------------------------------------------------
		#endregion

		private string filterType = string.Empty;
		private string user;
		private string filter;
		private string sortBy;
		private bool   subfolders;
		/// <summary>
		/// A value of -1 means the request did not supply this field; ExecuteQuery then replaces it
		/// with a default.
		/// </summary>
		private int    start = -1;
		private int    count = -1;

		public FolderHandler()
		{
		}

		public override string ExecuteQuery(string userId, string serverName, string cmd, string iid, string xml)
		{
			try
			{
				// Must run before anything below, because the paging defaults and the switch read
				// the fields it sets.
				GetXmlData(xml);            
                // The client's start is shifted by one before use. A missing start becomes 1, a
                // start of 0 becomes 1, and 10 becomes 11. An explicit -1 is treated the same as a
                // missing value.
                if (start == -1)
                {
                    start = 1;
                }
                else
                {
                    start++;
                }
				// Without a Count element, or with Count set to -1, at most 600 items are
				// requested.
				if (count == -1)
				{
					count = 600;
				}

				// An iid of null throws here; the catch below turns that into an error reply.
				string iidMode = iid.ToUpper();
				switch(iidMode)
				{					
					case ID_INBOX:
					case ID_UINBOX:
                        ElnoTorBTI.ExMail ExMessage = new ElnoTorBTI.ExMailClass();
						// Only LISTINGALL reaches ListAll; every other command, whatever its name,
						// takes the List path.
						if( cmd.ToUpper() == RequestHandler.CMD_LIST_ALL ) 
						{
							return ExMessage.ListAll(serverName, user, userId, "default", PROVIDER_EXCHANGE, "107", filter, sortBy, start, count);				
						}
						else	// CMD_LIST Used.
						{
							return ExMessage.List(serverName, user, userId, "default", PROVIDER_EXCHANGE, "107", filter, sortBy, start, count);
						}
					case ID_CONTACTS:
					case ID_UCONTACTS:
					{
						ElnoTorBTI.ExContacts ExContact = new ElnoTorBTI.ExContactsClass();
						return ExContact.List(serverName, user, userId, "default", PROVIDER_EXCHANGE, filterType, filter, sortBy, start, count);
					}
					case ID_TASKS:
					case ID_UTASKS:
					{
						ElnoTorBTI.ExTasks ExTask = new ElnoTorBTI.ExTasksClass();
						return ExTask.List(serverName, user, userId, "default", PROVIDER_EXCHANGE, filterType, filter, sortBy, start, count);
					}
					case ID_UCALENDAR:
					{
						ElnoTorBTI.ExCalendar oExCalendar = new ElnoTorBTI.ExCalendarClass();
						// With no filter, today's date is used: under en-US, ToShortDateString
						// gives for example "3/14/2024", which FormatDate turns into "2024-3-14".
						if( filter==null || filter.Length == 0) filter = Formatter.FormatDate(System.DateTime.Now.ToShortDateString());
						return oExCalendar.List(serverName, user, userId, "default", PROVIDER_EXCHANGE, "300", filter, sortBy, start, count);
					}
					case ID_NOTES:
					{
						ElnoTorBTI.ExNotes ExNote = new ElnoTorBTI.ExNotesClass();
						return ExNote.List(serverName, user, userId, "default", PROVIDER_EXCHANGE, "dummy", filter, sortBy, start, count);
					}
					case ID_GAL:
					{
						ElnoTorBTI.ExGAL ExGal = new ElnoTorBTI.ExGALClass();
						return ExGal.List(serverName, user, userId, "default", PROVIDER_EXCHANGE, filterType , filter, sortBy, start, count);
					}
				}				
				// Reached when the folder id matches none of the cases above.
				return Formatter.FormatError("", "FolderHandler", cmd, "Command Not Supported");
			}
			catch (Exception e)
			{	
				// Parse errors from GetXmlData, such as a non-numeric Start, also end up here and
				// are returned as error XML.
				return Formatter.FormatError("", "FolderHandler",cmd, e.Message);
			}
		}

		#region GetXmlData
		//------------------------------------
		//--------------GETXMLDATA------------
		//------------------------------------
		protected override void GetXmlData(string xml)
		{ 
			try
			{
				XmlDocument xmDoc = new XmlDocument();
				// With no resolver, LoadXml does not fetch external resources referenced by the
				// document.
				xmDoc.XmlResolver = null;
				xmDoc.LoadXml( xml );
				// Only direct children of the root element are read. Unknown element names are
				// ignored, and a repeated element overwrites the earlier value.
				XmlNode xmNode = xmDoc.DocumentElement;
				XmlNodeList xmNodes = xmNode.ChildNodes;
				string filterT;
				foreach (XmlNode nd in xmNodes)
				{
					switch(nd.Name)
					{
						case USER     : user   = nd.InnerText.Trim();	break;
						case FILTER   :
						{
							// The filter text passes through FormatDate, so a date such as
							// "3/14/2024" becomes "2024-3-14"; text without a slash pattern stays
							// as sent.
							filter = Formatter.FormatDate(nd.InnerText);
							if (nd.Attributes.GetNamedItem(FILTER_TYPE) != null)
							{
								filterT = nd.Attributes.GetNamedItem(FILTER_TYPE).Value;
								// Any value not listed, including FULL_NAME, falls to the default
								// and selects the display-name code.
								switch(filterT)
								{
									case GIVEN_NAME:
										filterType = SC_GIVEN_NAME; 
										break;
									case SURNAME:
										filterType = SC_SURNAME;
										break;
									case EMAIL_ADDRESS: 
										filterType = SC_EMAIL_ADDRESS ;
										break;
									case COMPANY_NAME:
										filterType = SC_COMPANY_NAME;
										break;
									case CITY: 
										filterType = SC_LOCALITY;
										break;
									default: 
										filterType = SC_DISPLAY_NAME;
										break;
								}
							}												
						}break;
						// bool.Parse accepts only "true" or "false", in any letter case; anything
						// else throws FormatException.
						case SUBFOLDERS : subfolders = bool.Parse(nd.InnerText); break;
						case SORT_BY    : sortBy = nd.InnerText;			break;
						// int.Parse throws on non-numeric text. The value is later incremented in
						// ExecuteQuery.
						case START      : start = int.Parse(nd.InnerText);  break;
						case COUNT      : count = int.Parse(nd.InnerText);	break;
					}
				}// foreach ends here
			}
			catch (Exception)
			{
				// A bare throw keeps the original exception and its stack trace.
				throw;
			}
		}	
		#endregion
	}//class FolderHandler
}
