/*
 * Turns a calendar request into a call on an ExCalendar object. GetXmlData reads the request XML,
 * keeping the User text in the user field and each item field in the inherited table under a
 * numeric KEY_ constant. ExecuteQuery runs GetParameters on the request data, then calls Show,
 * Add, Edit or Delete according to the command and passes user along. The tag-name lookup is a
 * static Hashtable in TagTables that is built on the first parse and shared afterwards. Separate
 * date and time elements are joined into one start entry and one end entry.
 */
using System;
using System.Collections;
using System.Xml;
using ElnoTorBTI;

namespace elnotor
{
	internal class CalendarHandler : RequestHandler
	{
		#region XmlTags
		internal const string	DATA				= "Data";
		internal const string	USER				= "User";

		internal const string	START_DATE			= "StartDate";
		internal const string	END_DATE			= "EndDate";
		internal const string	START_TIME			= "StartTime";
		internal const string	END_TIME			= "EndTime";

		internal const string	LOCATION			= "Location";
		internal const string	PRIORITY			= "Priority";
		internal const string	PARTICIPANTS		= "Participants";
		internal const string	EMAIL				= "Email";

		internal const string	RECURRENCE			= "Recurrence";
		internal const string	REMINDER			= "Reminder";
		internal const string	REMINDER_TIME		= "ReminderTime";

		internal const string	DURATION			= "Duration";
		internal const string	SUMMARY				= "Summary";
		internal const string	DESCRIPTION			= "Description";
		#endregion

		#region Exchange Keys
		internal const int	KEY_START_DATE		= 300;
		internal const int	KEY_END_DATE		= 301;
		internal const int	KEY_LOCATION		= 303;
		internal const int	KEY_PRIORITY		= 328;
		internal const int	KEY_EMAIL			= 309;
		internal const int	KEY_RECURRENCE		= 323;
		internal const int	KEY_REMINDER		= 318;
		internal const int	KEY_REMINDER_TIME	= 319;
		internal const int	KEY_DURATION		= 0x0001;
		internal const int	KEY_SUMMARY			= 302;
		internal const int	KEY_DESCRIPTION		= 304;
		#endregion
		
		/// <summary>
		/// Set only by GetXmlData, from the trimmed User element. It stays null until a User
		/// element is parsed, and nothing resets it between requests on the same instance.
		/// </summary>
		private	string		user				= null;

		public CalendarHandler()
		{
		}

		/// <summary>
		/// Returns the reply string from the ExCalendar call. Add and Edit take the parsed keys and
		/// values by ref, while Show and Delete identify the item by iid. The command is
		/// upper-cased before it is compared with the CMD_ constants. A null cmd throws inside the
		/// try and, like any other exception, is answered through FormatError with the exception
		/// message.
		/// </summary>
		public override string ExecuteQuery(string userId, string serverName, string cmd, string iid, string data)
		{
            int[]	keys	= null;
            string[]	values	= null;

			try
			{
	            GetParameters(data, out keys, out values);

				ExCalendar	calendar	= new ExCalendarClass();
				switch (cmd.ToUpper())
				{
				case CMD_SHOW:
				{
					return	calendar.Show(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				case CMD_ADD:
				{
					return	calendar.Add(serverName, user, userId, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_EDIT:
				{
					return	calendar.Edit(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_DELETE:
				{
					return	calendar.Delete(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				default:
					return	Formatter.FormatError("", "CalendarHandler", cmd, "Command Not Supported");
				}
			}
			catch (Exception e)
			{
				return	Formatter.FormatError("", "CalendarHandler", cmd, e.Message);
			}
		}
		
		protected override void GetXmlData(string xml)
		{
			// Builds the name-to-case table once and stores it in TagTables, so later parses and
			// other instances reuse it. Each number is a case label in the switch below, so the
			// two must stay in step.
			if (TagTables.CalendarTags == null)
			{
				Hashtable	tags	= new Hashtable(30, .5F);
				tags.Add(USER, 0);
				tags.Add(START_DATE, 1);
				tags.Add(END_DATE, 2);
				tags.Add(START_TIME, 3);
				tags.Add(END_TIME, 4);
				tags.Add(LOCATION, 5);
				tags.Add(PRIORITY, 6);
				tags.Add(PARTICIPANTS, 7);
				tags.Add(RECURRENCE, 8);
				tags.Add(REMINDER, 9);
				tags.Add(REMINDER_TIME, 10);
				tags.Add(DURATION, 11);
				tags.Add(SUMMARY, 12);
				tags.Add(DESCRIPTION, 13);
				TagTables.CalendarTags = tags;
			}

			try
			{
				XmlDocument	doc	= new XmlDocument();
				doc.XmlResolver	= null;

				doc.LoadXml(xml);
				
				XmlNode		root = doc.DocumentElement;
				
				foreach (XmlNode node in root.ChildNodes)
				{
					// A Hashtable indexer returns null for a name it does not hold, so unknown
					// elements are skipped. Names also match case-sensitively.
					object	tag	= TagTables.CalendarTags[node.Name];
					if (tag == null)
						continue;

					switch((int)tag)
					{
					case 0:
					{
						user = node.InnerText.Trim();
						break;
					}
					case 1:
					{
						// Start date and start time share one entry, so either order gives "date
						// time". For example, StartTime "09:30" first stores "09:30", and a later
						// StartDate d then stores FormatDate(d) + " 09:30". With StartDate first,
						// the time is appended after a space instead.
						if (table.ContainsKey(KEY_START_DATE))
							table[KEY_START_DATE] = Formatter.FormatDate(node.InnerText.Trim()) + " " + table[KEY_START_DATE];
						else
							table.Add(KEY_START_DATE, Formatter.FormatDate(node.InnerText.Trim()));
						break;
					}
					case 2:
					{
						// Joins EndDate and EndTime the same way.
						if (table.ContainsKey(KEY_END_DATE))
							table[KEY_END_DATE] = Formatter.FormatDate(node.InnerText.Trim()) + " " + table[KEY_END_DATE];
						else
							table.Add(KEY_END_DATE, Formatter.FormatDate(node.InnerText.Trim()));
						break;
					}
					case 3:
					{
						if (table.ContainsKey(KEY_START_DATE))
							table[KEY_START_DATE] += " " + node.InnerText.Trim();
						else
							table.Add(KEY_START_DATE, node.InnerText.Trim());
						break;
					}
					case 4:
					{
						if (table.ContainsKey(KEY_END_DATE))
							table[KEY_END_DATE] += " " + node.InnerText.Trim();
						else
							table.Add(KEY_END_DATE, node.InnerText.Trim());
						break;
					}
					case 5:
					{
						// Hashtable.Add throws if the same tag appears twice, and the request
						// answers the error.
						table.Add(KEY_LOCATION, node.InnerText);
						break;
					}
					case 6:
					{
						// Priority and every tag after it store the element's text untrimmed, one
						// entry per key.
						table.Add(KEY_PRIORITY, node.InnerText);
						break;
					}
					case 7:
					{
						// Each child of Participants adds one "dummy|#|text|#|0" record, whatever
						// the child's element name, and the records are joined by commas. Children
						// A and B give "dummy|#|A|#|0,dummy|#|B|#|0".
						foreach (XmlNode child in node.ChildNodes)
							if (table.ContainsKey(KEY_EMAIL))
								table[KEY_EMAIL] = table[KEY_EMAIL] + ",dummy|#|" + child.InnerText + "|#|0";
							else
								table.Add(KEY_EMAIL, "dummy|#|" + child.InnerText + "|#|0");
						break;
					}
					case 8:
					{
						table.Add(KEY_RECURRENCE, node.InnerText);
						break;
					}
					case 9:
					{
						table.Add(KEY_REMINDER, node.InnerText);
						break;
					}
					case 10:
					{
						table.Add(KEY_REMINDER_TIME, node.InnerText);
						break;
					}
					case 11:
					{
						table.Add(KEY_DURATION, node.InnerText);
						break;
					}
					case 12:
					{
						table.Add(KEY_SUMMARY, node.InnerText);
						break;
					}
					case 13:
					{
						table.Add(KEY_DESCRIPTION, node.InnerText);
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
