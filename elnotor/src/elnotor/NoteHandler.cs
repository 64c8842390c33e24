/*
 * Turns a note request into a call on an ExNotes object. GetXmlData matches element names directly
 * against the tag constants. It fills the user, filter, start and count fields and puts Text into
 * the inherited table. ExecuteQuery dispatches Add, List, Edit, Show or Delete, and List pages by
 * start and count.
 */
using System;
using System.Xml;
using ElnoTorBTI;

namespace elnotor
{
	internal class NoteHandler : RequestHandler
	{
		#region XML Tag Names
		internal const string	DATA		= "Data";
		internal const string	USER		= "User";
		internal const string	TEXT		= "Text";
		internal const string	FILTER		= "Filter";
		internal const string	START		= "Start";
		internal const string	COUNT		= "Count";
		#endregion

		#region Exchange Keys
		internal const int	KEY_TEXT	= 401;
		#endregion

		private string		user		= null;
		private string		filter		= null;
		/// <summary>
		/// start and count begin at 0. They keep earlier values when a request omits Start or
		/// Count, because nothing resets them.
		/// </summary>
		private int			start;
		private int			count;

		public NoteHandler()
		{
		}
		
		public override string ExecuteQuery(string userId, string serverName, string cmd, string iid, string data)
		{
            int[]	keys	= null;
            string[]	values	= null;

			try
			{
	            GetParameters(data, out keys, out values);

				ExNotes	notes	= new ExNotesClass();
				switch (cmd.ToUpper())
				{
				case CMD_ADD:
				{
					return	notes.Add(serverName, user, userId, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_LIST:
				{	
					// List gets start and count from the request. Its other optional arguments are
					// passed as null.
					return	notes.List(serverName, user, userId, null, PROVIDER_EXCHANGE, null, null, null, start, count);
				}
				case CMD_EDIT:
				{
					return	notes.Edit(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref values);
				}
				case CMD_SHOW:
				{
					return	notes.Show(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				case CMD_DELETE:
				{
					return	notes.Delete(serverName, user, userId, iid, PROVIDER_EXCHANGE);
				}
				default:
					return	Formatter.FormatError("", "NoteHandler", cmd, "Command Not Supported");
				}
			}
			catch (Exception e)
			{
				return	Formatter.FormatError("", "NoteHandler", cmd, e.Message);
			}
		}
		
		protected override void GetXmlData(string xml)
		{
			try
			{
				XmlDocument	doc		= new XmlDocument();
				doc.XmlResolver	= null;

				doc.LoadXml(xml);

				XmlNode		root	= doc.DocumentElement;
				foreach (XmlNode node in root.ChildNodes)
				{
					// This is a string switch, so names match case-sensitively and unknown
					// elements have no effect.
					switch (node.Name)
					{
					case USER:
					{
						user	= node.InnerText.Trim();
						break;
					}
					case FILTER:
					{
						filter	= node.InnerText;
						break;
					}
					case START:
					{
						// int.Parse throws on empty or non-numeric text, and the request answers
						// the error.
						start	= int.Parse(node.InnerText);
						break;
					}
					case COUNT:
					{
						count	= int.Parse(node.InnerText);
						break;
					}
					case TEXT:
					{
						// Text is the only element that reaches the table. A second Text element
						// makes Hashtable.Add throw.
						table.Add(KEY_TEXT, node.InnerText);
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
