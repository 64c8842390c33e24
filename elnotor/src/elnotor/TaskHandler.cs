/*
 * Turns a task request into a call on an ExTasks object. GetXmlData reads the request XML through
 * a static tag table kept in TagTables. It sets the user, filter, start and count fields and
 * stores each task field in the inherited table under a numeric KEY_ constant, passing date fields
 * through Formatter. ExecuteQuery runs GetParameters and dispatches Add, Edit, Show or Delete. It
 * returns a formatted error string for an unknown command or any exception.
 */
using System;
using System.Collections;
using System.Xml;
using ElnoTorBTI;

namespace elnotor
{
	internal class TaskHandler : RequestHandler
	{
		#region XML Tag Names
		internal const string USER				= "User";
		internal const string FILTER			= "Filter";
		internal const string START				= "Start";
		internal const string COUNT				= "Count";

		internal const string STATUS			= "Status";
		internal const string START_DATE		= "StartDate";
		internal const string DUE_DATE			= "DueDate";
		internal const string PRIORITY			= "Priority";
		internal const string REMINDER			= "Reminder";
		internal const string REMINDER_TIME		= "ReminderTime";
		internal const string SUBJECT			= "Subject";
		internal const string DESCRIPTION		= "Description";
		internal const string COMPLETE			= "Complete";
		internal const string DATE_COMPLETED	= "DateCompleted";
		#endregion

		#region Exchange Keys
		internal const int	KEY_START_DATE		= 504;
		internal const int	KEY_STATUS			= 505;
		internal const int	KEY_DUE_DATE		= 502;
		internal const int	KEY_PRIORITY		= 506;
		internal const int	KEY_REMINDER		= 508;
		internal const int	KEY_REMINDER_TIME	= 509;
		internal const int	KEY_SUBJECT			= 501;
		internal const int	KEY_DESCRIPTION		= 511;
		internal const int	KEY_COMPLETE		= 507;
		internal const int	KEY_DATE_COMPLETED	= 503;
		#endregion

		/// <summary>
		/// Instance state filled by GetXmlData. Nothing resets it between requests, and start and
		/// count begin at 0.
		/// </summary>
		private string		user				= null;
		private string		filter				= null;
		private int			start;
		private int			count;

		public TaskHandler()
		{
		}
		
		/// <summary>
		/// Add and Edit pass the parsed keys and values by ref, while Show and Delete use iid. The
		/// command is upper-cased before it is compared with the CMD_ constants. A null cmd throws
		/// and is answered like any other exception, through FormatError.
		/// </summary>
		public override string ExecuteQuery(string userId, string serverName, string cmd, string iid,  string data)
		{
            int[]	keys	= null;
            string[]	values	= null;

			try
			{
	            GetParameters(data, out keys, out values);

				ExTasks	tasks	= new ExTasksClass();
				switch (cmd.ToUpper())
				{
				case CMD_ADD:
				{
					return	tasks.Add(serverName, user, userId, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_EDIT:
				{
					return	tasks.Edit(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_SHOW:
				{
					return	tasks.Show(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				case CMD_DELETE:
				{
					return	tasks.Delete(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				default:
					return	Formatter.FormatError("", "TaskHandler", cmd, "Command Not Supported");
				}
			}
			catch (Exception e)
			{
				return	Formatter.FormatError("", "TaskHandler", cmd, e.Message);
			}
		}
		
		protected override void GetXmlData(string xml)
		{
			if (TagTables.TaskTags == null)
			{
				// Built once and stored in TagTables for every later parse. The numbers must match
				// the case labels of the switch below.
				Hashtable	tags	= new Hashtable(30, .5F);
				tags.Add(USER, 0);
				tags.Add(FILTER, 1);
				tags.Add(START, 2);
				tags.Add(COUNT, 3);
				tags.Add(STATUS, 4);
				tags.Add(START_DATE, 5);
				tags.Add(DUE_DATE, 6);
				tags.Add(PRIORITY, 7);
				tags.Add(REMINDER, 8);
				tags.Add(REMINDER_TIME, 9);
				tags.Add(SUBJECT, 10);
				tags.Add(DESCRIPTION, 11);
				tags.Add(COMPLETE, 12);
				tags.Add(DATE_COMPLETED, 13);
				TagTables.TaskTags = tags;
			}

			// Any exception, including a duplicate key from Hashtable.Add, ends parsing and goes on
			// to ExecuteQuery, which answers the error.
			try
			{
				XmlDocument	doc	= new XmlDocument();
				doc.XmlResolver	= null;

				doc.LoadXml(xml);
				
				XmlNode		root	= doc.DocumentElement;
				
				foreach (XmlNode node in root.ChildNodes)
				{
					// A missing name gives null from the Hashtable, so unknown or differently
					// cased elements are skipped.
					object	tag	= TagTables.TaskTags[node.Name];
					if (tag == null)
						continue;

					switch((int)tag)
					{
					case 0:
					{
						user	= node.InnerText.Trim();
						break;
					}
					case 1:
					{
						filter	= node.InnerText;
						break;
					}
					case 2:
					{
						// The text is trimmed before int.Parse. Empty or non-numeric text throws,
						// and the request answers the error.
						start	= int.Parse(node.InnerText.Trim());
						break;
					}
					case 3:
					{
						count	= int.Parse(node.InnerText.Trim());
						break;
					}
					case 4:
					{
						// Status and the other plain fields are stored as their untrimmed text.
						table.Add(KEY_STATUS, node.InnerText);
						break;
					}
					case 5:
					{
						// Dates go through Formatter.FormatDate untrimmed. The calendar handler,
						// by contrast, trims them first.
						table.Add(KEY_START_DATE, Formatter.FormatDate(node.InnerText));
						break;
					}
					case 6:
					{
						table.Add(KEY_DUE_DATE, Formatter.FormatDate(node.InnerText));
						break;
					}
					case 7:
					{
						table.Add(KEY_PRIORITY, node.InnerText);
						break;
					}
					case 8:
					{
						table.Add(KEY_REMINDER, node.InnerText);
						break;
					}
					case 9:
					{
						// The reminder time is formatted twice, first with FormatDate and then
						// with FormatDateTime on that result.
						table.Add(KEY_REMINDER_TIME, Formatter.FormatDateTime(Formatter.FormatDate(node.InnerText)));
						break;
					}
					case 10:
					{
						table.Add(KEY_SUBJECT, node.InnerText);
						break;
					}
					case 11:
					{
						table.Add(KEY_DESCRIPTION, node.InnerText);
						break;
					}
					case 12:
					{
						table.Add(KEY_COMPLETE, node.InnerText);
						break;
					}
					case 13:
					{
						table.Add(KEY_DATE_COMPLETED, Formatter.FormatDate(node.InnerText));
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
