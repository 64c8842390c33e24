/*
 * Serves mail requests and meeting responses. ExecuteQuery calls GetParameters, which has
 * GetXmlData set the action, user and read flag and fill the shared table with message fields. The
 * table is then copied into parallel key and value arrays. The command, and for ADD the action,
 * decide which ElnoTorBTI mail or calendar method receives those arrays by reference. Every
 * exception is returned as a Formatter error reply.
 */
using System;
using System.Xml;

namespace elnotor
{
	///////////////////////////////////////////////////////////////////////////
	// File: MailHandler.cs
	// Description: Class file to Handler MS Exchange Mail Requests.
	///////////////////////////////////////////////////////////////////////////
	internal class MailHandler: RequestHandler
	{
		//---------------------------------Constants-----------------------------------
		#region Xml 
		//---------------------------XML Node Constants-----------------------------
		internal const string USER		  = "User";
		internal const string ACTION	  = "Action";
		internal const string TO		  = "To";			
		internal const string NAME		  = "Name";						
		internal const string EMAIL		  = "Email";			
		internal const string CC		  = "Cc";			
		internal const string BCC		  = "Bcc";
		internal const string SUBJECT	  = "Subject";		
		internal const string BODY		  = "Body";
		internal const string READ		  = "Read";
		internal const string MARK_AS_READ   = "MarkAsRead";
		internal const string DELIVERED	  = "Delivered";
		internal const string ATTACHMENT  = "Attachment";
		internal const string DATA		  = "Data";
		//------------------------------XML Typecode--------------------------------
		//--------------------------------------------------------------------------
		#endregion

		#region Key_
        internal const int KEY_NAME		= 100;
		internal const int KEY_EMAIL	= 101;
		internal const int KEY_TO		= 106;
		internal const int KEY_CC		= 117;
		internal const int KEY_BCC		= 118;
		internal const int KEY_SUBJECT	= 102;
		internal const int KEY_BODY		= 103;
		internal const int KEY_READ	    = 107;
		internal const int KEY_DELIVERED = 1;
		internal const int KEY_ATTACHMENT= 109;
		#endregion

		internal const string ACTION_SEND		 = "SEND";
		internal const string ACTION_REPLY		 = "REPLY";
		internal const string ACTION_REPLY_ALL	 = "REPLYALL";
		internal const string ACTION_FORWARD	 = "FORWARD";
		internal const string ACTION_ACCEPT	 = "ACCEPT";
		internal const string ACTION_DECLINE	 = "DECLINE";
		internal const string ACTION_TENTATIVE = "TENTATIVE";
		
		/// <summary>
		/// Stays null without an Action element; an ADD then throws on ToUpper, and the catch
		/// returns an error reply.
		/// </summary>
		private string user;
		private string action;
		/// <summary>
		/// Defaults to false when MarkAsRead is absent; only the SHOW path reads it.
		/// </summary>
		private bool markAsRead;

		public MailHandler()
		{
		}

		public override string ExecuteQuery(string userId, string serverName, string cmd, string iid, string data)
		{
			try
			{
				int[] keys;
				string[] strValues;
				// Must come first, because the switch below depends on the action and user values
				// that the parse sets.
				GetParameters(data,out keys,out strValues);
				// Only ADD, SHOW and DELETE are handled; any other command, such as LISTING, gets
				// "Command Not Supported".
				switch(cmd.ToUpper())
				{
					case RequestHandler.CMD_ADD:
						// The meeting replies use the calendar class with the same arrays, and iid
						// identifies the item being answered.
						switch (action.ToUpper())
						{
							case ACTION_SEND:
								{
									// Exchange COM Operator
									ElnoTorBTI.ExMail ExMesg = new ElnoTorBTI.ExMailClass();
									return ExMesg.Send(serverName, user, userId, PROVIDER_EXCHANGE, ref keys, ref strValues);
								}
							case ACTION_REPLY:
								{
									// Exchange COM Operator
									ElnoTorBTI.ExMail ExMesg = new ElnoTorBTI.ExMailClass();
									return ExMesg.Reply(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref strValues);
								}
							case ACTION_REPLY_ALL:
								{
									// Exchange COM Operator
									ElnoTorBTI.ExMail ExMesg = new ElnoTorBTI.ExMailClass();
									return ExMesg.ReplyAll(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref strValues);
								}
							case ACTION_FORWARD:
								{
									// Exchange COM Operator
									ElnoTorBTI.ExMail ExMesg = new ElnoTorBTI.ExMailClass();
									return ExMesg.Forward(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref strValues);
								}
							case ACTION_ACCEPT:
								{
									// Exchange COM Operator
									ElnoTorBTI.ExCalendar oExCalendar = new ElnoTorBTI.ExCalendarClass();
									return oExCalendar.Accept(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref strValues);
								}
							case ACTION_DECLINE:
								{
									// Exchange COM Operator
									ElnoTorBTI.ExCalendar oExCalendar = new ElnoTorBTI.ExCalendarClass();
									return oExCalendar.Decline(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref strValues);
								}
							case ACTION_TENTATIVE:
								{
									// Exchange COM Operator
									ElnoTorBTI.ExCalendar oExCalendar = new ElnoTorBTI.ExCalendarClass();
									return oExCalendar.Tentative(serverName, user, userId, iid, PROVIDER_EXCHANGE, ref keys, ref strValues);
								}	
							default:
								// The raw action text is put in the message; Formatter escapes it.
								return Formatter.FormatError("", "MailHandler", cmd, "Action \"" + action + "\" Not Supported");
						}
					// CMD_ADD Ended
					case RequestHandler.CMD_SHOW:
						{
							// Exchange COM Operator
							ElnoTorBTI.ExMail ExMesg = new ElnoTorBTI.ExMailClass();
							return ExMesg.Read(serverName, user, userId, iid, PROVIDER_EXCHANGE, markAsRead);
						}
						// CMD_SHOW Ended
					case RequestHandler.CMD_DELETE:
						{
							// Exchange COM Operator
							ElnoTorBTI.ExMail ExMesg = new ElnoTorBTI.ExMailClass();
							return ExMesg.Delete(serverName, user, userId, iid, PROVIDER_EXCHANGE);
						}
						// CMD_DELETE Ended
				}
				return Formatter.FormatError("", "MailHandler", cmd, "Command Not Supported");				
			}
			catch(Exception e)
			{	
				// Also catches the wrapped exception from GetXmlData, for example a duplicate
				// Subject element or an invalid MarkAsRead value.
				return Formatter.FormatError("", "MailHandler",cmd, e.Message);
			}
		}
		
		#region GetXmlData
		// GetXmlData Start
		protected override void GetXmlData(string xml)
		{
			try
			{
				XmlDocument xmDoc = new XmlDocument();
				xmDoc.XmlResolver = null;
				xmDoc.LoadXml( xml );
				XmlNode xmNode = xmDoc.DocumentElement;
				XmlNodeList xmNodes = xmNode.ChildNodes;
				// Reused by the To, Cc and Bcc branches; each branch reassigns it before reading
				// it.
				XmlNode helpNode=null;

				foreach (XmlNode nd in xmNodes)
				{
					switch(nd.Name)
					{
						// The action is not trimmed, unlike the user, so " SEND" matches no action
						// case.
						case ACTION   : action = nd.InnerText;		break;
						case USER     : user   = nd.InnerText.Trim();	break;
						case MARK_AS_READ :  markAsRead = bool.Parse(nd.InnerText);		break;
						
						// Hashtable.Add throws ArgumentException if the same element appears
						// twice, for example two Subject elements.
						case SUBJECT  : table.Add( KEY_SUBJECT, nd.InnerText); break;
						case BODY     : table.Add( KEY_BODY, nd.InnerText); break;
						case READ     : table.Add( KEY_READ, nd.InnerText); break;
						// The Delivered element is accepted but nothing is stored for it.
						case DELIVERED: break;
						case ATTACHMENT: table.Add( KEY_ATTACHMENT, nd.InnerText);break;
						// Each To element adds one recipient, using Email when it is present and
						// non-empty, otherwise Name. Entries get a "|#|0" suffix and are joined
						// with ";". For example, one To with Email "a@x" and one with only Name
						// "Bob" give "a@x|#|0;Bob|#|0".
						case TO       : 
							if( (helpNode = nd.SelectSingleNode(EMAIL)) != null )
							{
								if( table.ContainsKey( KEY_TO ) )
								{
									// An empty Email falls back to Name when Name exists.
									// Otherwise the empty Email is kept, and the entry is just
									// "|#|0".
									if (helpNode.InnerText == "")
										helpNode = nd.SelectSingleNode(NAME) ?? helpNode;
									table[ KEY_TO ] = table[ KEY_TO ] + ";" + helpNode.InnerText + "|#|0";
								}
								else
								{
									if (helpNode.InnerText == "")
										helpNode = nd.SelectSingleNode(NAME) ?? helpNode;
									table.Add( KEY_TO, helpNode.InnerText + "|#|0");
								}
							}
							else if( (helpNode = nd.SelectSingleNode(NAME)) != null )
							{
								if( table.ContainsKey( KEY_TO ) )
									table[ KEY_TO ] = table[ KEY_TO ] + ";" + helpNode.InnerText + "|#|0";
								else
									table.Add( KEY_TO, helpNode.InnerText + "|#|0");
							}
							// A To element with neither an Email nor a Name child adds nothing.
							break;
						// Cc recipients follow the same Email-then-Name rules as To, collected
						// under KEY_CC.
						case CC       : 
							if( (helpNode = nd.SelectSingleNode(EMAIL)) != null)
							{
								if( table.ContainsKey( KEY_CC ) )
								{
									if (helpNode.InnerText == "")
										helpNode = nd.SelectSingleNode(NAME) ?? helpNode;
									table[ KEY_CC ] = table[ KEY_CC ] + ";" + helpNode.InnerText + "|#|0";
								}
								else
								{
									if (helpNode.InnerText == "")
										helpNode = nd.SelectSingleNode(NAME) ?? helpNode;
									table.Add( KEY_CC, helpNode.InnerText + "|#|0");
								}
							}
							else if( (helpNode = nd.SelectSingleNode(NAME)) != null )
							{
								if( table.ContainsKey( KEY_CC ) )
									table[ KEY_CC ] = table[ KEY_CC ] + ";" + helpNode.InnerText + "|#|0";
								else
									table.Add( KEY_CC, helpNode.InnerText + "|#|0");
							}
							break;
						// Bcc recipients follow the same rules, collected under KEY_BCC.
						case BCC      : 
							if( (helpNode = nd.SelectSingleNode(EMAIL)) != null)
							{
								if( table.ContainsKey( KEY_BCC ) )
								{
									if (helpNode.InnerText == "")
										helpNode = nd.SelectSingleNode(NAME) ?? helpNode;
									table[ KEY_BCC ] = table[ KEY_BCC ] + ";" + helpNode.InnerText + "|#|0";
								}
								else
								{
									if (helpNode.InnerText == "")
										helpNode = nd.SelectSingleNode(NAME) ?? helpNode;
									table.Add( KEY_BCC, helpNode.InnerText + "|#|0");
								}
							}
							else if( (helpNode = nd.SelectSingleNode(NAME)) != null )
							{
								if( table.ContainsKey( KEY_BCC ) )
									table[ KEY_BCC ] = table[ KEY_BCC ] + ";" + helpNode.InnerText + "|#|0";
								else
									table.Add( KEY_BCC, helpNode.InnerText + "|#|0");
							}
							break;
					}
				}	
			}
			catch( Exception ex ) 
			{
				// The new exception keeps the message and holds the original as InnerException,
				// but its type is plain Exception.
				throw new Exception( ex.Message, ex );
			}
		}// GetXmlData Ended
		#endregion
	}
}
