/*
 * Turns a contact request into a call on an ExContacts object. GetXmlData reads the request XML
 * and stores the User element in the user field. Grouped elements such as FullName, Phone,
 * General, the two addresses and Fax are opened child by child, and each child that is present
 * becomes one entry in the inherited table under a numeric KEY_ constant. The group-to-case table
 * is a static Hashtable in TagTables, built on the first parse and shared afterwards. ExecuteQuery
 * runs GetParameters and dispatches Add, Edit, Show or Delete, answering any exception or unknown
 * command with a formatted error string.
 */
using System;
using System.Collections;
using System.Xml;
using ElnoTorBTI;

namespace elnotor
{
	internal class ContactHandler : RequestHandler
	{
        #region XML Tag Names
		internal const string DATA			= "Data";
		internal const string USER			= "User";

		internal const string FULL_NAME		= "FullName";
		internal const string FIRST_NAME	= "FirstName";
		internal const string MIDDLE_NAME	= "MiddleName";
		internal const string LAST_NAME		= "LastName";

		internal const string PHONE			= "Phone";
		internal const string BUSINESS		= "Business";
		internal const string HOME			= "Home";
		internal const string MOBILE		= "Mobile";

		internal const string GENERAL		= "General";
		internal const string COMPANY		= "Companyname";
		internal const string WEBPAGE		= "Webpage";
		internal const string DEPARTMENT	= "Department";
		internal const string JOBTITLE		= "Jobtitle";

		internal const string BUSINESSADDRESS	= "Businessaddress";
		internal const string STREET			= "Street";
		internal const string POSTBOX			= "Postbox";
		internal const string ZIP				= "Zip";
		internal const string STATE				= "State";
		internal const string CITY				= "City";
		internal const string COUNTRY			= "Country";

		internal const string HOMEADDRESS	= "Homeaddress";
		internal const string DEFAULTADDRESS= "DefaultAddress";
		internal const string FAX			= "Fax";
		internal const string EMAIL			= "Email";
		#endregion

		#region Exchange Keys
		internal const int	KEY_FIRST_NAME			= 200;
        internal const int	KEY_MIDDLE_NAME			= 231;
        internal const int	KEY_LAST_NAME			= 201;
        internal const int	KEY_BUSINESS_PHONE		= 214;
        internal const int	KEY_HOME_PHONE			= 215;
		internal const int	KEY_MOBILE_PHONE		= 216;
        internal const int	KEY_COMPANY				= 223;
        internal const int	KEY_WEBPAGE				= 237;
        internal const int	KEY_DEPARTMENT			= 232;
		internal const int	KEY_JOBTITLE			= 224;
        internal const int	KEY_BUSINESS_STREET		= 203;
        internal const int	KEY_BUSINESS_POSTBOX	= 236;
        internal const int	KEY_BUSINESS_ZIP		= 204;
		internal const int	KEY_BUSINESS_CITY		= 205;
		internal const int	KEY_BUSINESS_COUNTRY	= 207;
        internal const int	KEY_HOME_STREET			= 209;
        internal const int	KEY_HOME_POSTBOX		= 235;
        internal const int	KEY_HOME_ZIP			= 210;
        internal const int	KEY_HOME_CITY			= 211;
        internal const int	KEY_HOME_COUNTRY		= 213;
        internal const int	KEY_DEFAULT_ADDRESS		= 228;
        internal const int	KEY_BUSINESS_FAX		= 218;
		internal const int	KEY_EMAIL				= 220;
		#endregion

		/// <summary>
		/// Filled from the trimmed User element in GetXmlData. It is null until then and is not
		/// reset between requests on one instance.
		/// </summary>
		private string		user	= null;

		public ContactHandler()
		{
		}

		/// <summary>
		/// Add and Edit take the parsed keys and values by ref, while Show and Delete work on the
		/// item named by iid. Any exception is turned into a FormatError reply carrying the
		/// exception message, including one from GetParameters or from a null cmd.
		/// </summary>
		public override string
			ExecuteQuery(string userId, string serverName, string cmd, string iid, string data)
		{
            int[]	keys	= null;
            string[]	values	= null;

			try
			{
	            GetParameters(data, out keys, out values);

				ExContacts	contacts	= new ExContactsClass();
				switch (cmd.ToUpper())
				{
				case CMD_ADD:
				{
					return	contacts.Add(serverName, user, userId, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_EDIT:
				{
					return	contacts.Edit(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_SHOW:
				{
					return	contacts.Show(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				case CMD_DELETE:
				{
					return	contacts.Delete(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				default:
					return	Formatter.FormatError("", "ContactHandler", cmd, "Command Not Supported");
				}
			}
			catch (Exception e)
			{
				return	Formatter.FormatError("", "ContactHandler", cmd, e.Message);
			}
		}

		protected override void
			GetXmlData(string xml)
		{
			if (TagTables.ContactTags == null)
			{
				// Built once, stored in TagTables and reused on every later parse. The numbers are
				// the case labels of the switch below, so a new group tag needs both an entry here
				// and a matching case.
				Hashtable	tags	= new Hashtable(20, .5F); 
				tags.Add(USER, 0);
				tags.Add(FULL_NAME, 1);
				tags.Add(PHONE, 2);
				tags.Add(GENERAL, 3);
				tags.Add(BUSINESSADDRESS, 4);
				tags.Add(HOMEADDRESS, 5);
				tags.Add(DEFAULTADDRESS, 6);
				tags.Add(FAX, 7);
				tags.Add(EMAIL, 8);
				TagTables.ContactTags = tags;
			}

			try
			{
				XmlDocument	doc	= new XmlDocument();
				doc.XmlResolver	= null;

				doc.LoadXml(xml);
				XmlNode		root	= doc.DocumentElement;
				XmlNode		node	= null;

				foreach (XmlNode data in root.ChildNodes)
				{
					// Only the group names in the table are handled. Other top-level elements, and
					// names written in a different case, are skipped.
					object	tag	= TagTables.ContactTags[data.Name];
					if (tag == null)
						continue;

					switch((int)tag)
					{
					case 0:
					{
						user = data.InnerText.Trim();
						break;
					}
					case 1:
					{
						// These paths are absolute, so they are resolved from the document root
						// rather than from the current element. They match only when the root
						// element is Data, and they read the first FullName element in the
						// document. A missing child adds nothing, and a present one adds its
						// untrimmed text.
						string	parentName	= "/Data/FullName/";
						if ((node = data.SelectSingleNode(parentName + FIRST_NAME)) != null)
							table.Add(KEY_FIRST_NAME, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + MIDDLE_NAME)) != null)
							table.Add(KEY_MIDDLE_NAME, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + LAST_NAME)) != null)
							table.Add(KEY_LAST_NAME, node.InnerText);
						break;
					}
					case 2:
					{
						string	parentName	= "/Data/Phone/";
						if ((node = data.SelectSingleNode(parentName + BUSINESS)) != null)
							table.Add(KEY_BUSINESS_PHONE, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + HOME)) != null)
							table.Add(KEY_HOME_PHONE, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + MOBILE)) != null)
							table.Add(KEY_MOBILE_PHONE, node.InnerText);
						break;
					}
					case 3:
					{
						// The four General children map to the company, web page, department and
						// job title keys. Each child is added only if present.
						string	parentName	= "/Data/General/";
						if ((node = data.SelectSingleNode(parentName + COMPANY)) != null)
							table.Add(KEY_COMPANY, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + WEBPAGE)) != null)
							table.Add(KEY_WEBPAGE, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + DEPARTMENT)) != null)
							table.Add(KEY_DEPARTMENT, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + JOBTITLE)) != null)
							table.Add(KEY_JOBTITLE, node.InnerText);
						break;
					}
					case 4:
					{
						// Street, Postbox, Zip, City and Country are read. A State child has no
						// key here and is ignored. The home address case below repeats this with
						// the KEY_HOME_ constants.
						string	parentName	= "/Data/Businessaddress/";
						if ((node = data.SelectSingleNode(parentName + STREET)) != null)
							table.Add(KEY_BUSINESS_STREET, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + POSTBOX)) != null)
							table.Add(KEY_BUSINESS_POSTBOX, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + ZIP)) != null)
							table.Add(KEY_BUSINESS_ZIP, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + CITY)) != null)
							table.Add(KEY_BUSINESS_CITY, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + COUNTRY)) != null)
							table.Add(KEY_BUSINESS_COUNTRY, node.InnerText);
						break;
					}
					case 5:
					{
						string	parentName	= "/Data/Homeaddress/";
						if ((node = data.SelectSingleNode(parentName + STREET)) != null)
							table.Add(KEY_HOME_STREET, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + POSTBOX)) != null)
							table.Add(KEY_HOME_POSTBOX, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + ZIP)) != null)
							table.Add(KEY_HOME_ZIP, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + CITY)) != null)
							table.Add(KEY_HOME_CITY, node.InnerText);

						if ((node = data.SelectSingleNode(parentName + COUNTRY)) != null)
							table.Add(KEY_HOME_COUNTRY, node.InnerText);
						break;
					}
					case 6:
					{
                        // The text is trimmed and upper-cased before matching. So " home " gives
                        // "1" and "Business" gives "2". Any other text, including empty, gives
                        // "0".
                        switch (data.InnerText.Trim().ToUpper())
                        {
						case "HOME":
                            table.Add(KEY_DEFAULT_ADDRESS, "1");
							break;
						case "BUSINESS":
							table.Add(KEY_DEFAULT_ADDRESS, "2");
							break;
						default:
                            table.Add(KEY_DEFAULT_ADDRESS, "0");
							break;
                        }
						break;
					}
					case 7:
					{
						// Only the Business child of Fax is read. Any other fax child is ignored.
						if ((node = data.SelectSingleNode("/Data/Fax/" + BUSINESS)) != null)
							table.Add(KEY_BUSINESS_FAX, node.InnerText);
						break;
					}
					case 8:
					{
						// The whole Email text is stored untrimmed as one value.
						table.Add(KEY_EMAIL, data.InnerText);
						break;
					}
					}
				}
			}
			catch(Exception)
			{
				throw;
			}
		}
	}
}
