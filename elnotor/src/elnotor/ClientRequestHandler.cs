/*
 * Defines the shared base for the request handlers and a static helper for building responses. A
 * subclass supplies GetXmlData, which fills the shared table with integer keys and string values.
 * GetParameters runs that parse and then copies the table into two parallel arrays. Formatter
 * builds the XML error reply that handlers return on failure, and it rewrites slash-separated
 * dates into year-first form.
 */
using System;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Security;

namespace elnotor
{
	///////////////////////////////////////////////////////////////////////////
	// File: ClientRequestHandler.cs
	// Description: Factory methods and classes for client request handling.
	///////////////////////////////////////////////////////////////////////////
	abstract class RequestHandler
	{
		internal const string CMD_SHOW = "SHOW";
		internal const string CMD_LIST = "LISTING";
		internal const string CMD_LIST_ALL = "LISTINGALL";
		internal const string CMD_EDIT = "EDIT";
		internal const string CMD_DELETE = "DELETE";
		internal const string CMD_ADD = "ADD";

		///////////////////////////////////////////////////////////////////////////
		//////////////////////////// PROVIDER DEFINITIONS /////////////////////////
		///////////////////////////////////////////////////////////////////////////
		internal const string PROVIDER_EXCHANGE = "exchange";

		/// <summary>
		/// GetParameters casts every key to int and every value to string, so GetXmlData must store
		/// only those types or the copy throws InvalidCastException. Nothing here clears the table
		/// between parses.
		/// </summary>
		protected Hashtable table;

		////////////////////////////////////////////////////////////////////////
		//////////////////////////// METHODS ///////////////////////////////////
		////////////////////////////////////////////////////////////////////////
		public abstract string ExecuteQuery(string userId, string serverName, string cmd, string iid, string data);
		protected abstract void GetXmlData(string data);

		////////////////////////////////////////////////////////////////////////
		//////////////////////////// CONSTRUCTOR AND INITIALISATION ////////////
		////////////////////////////////////////////////////////////////////////
		public RequestHandler()
		{
			// Set the current culture
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			// The culture is set on the whole calling thread, not just this handler. It stays
			// en-US for later parsing and formatting on that thread, such as ToShortDateString and
			// Convert.ToDateTime.
			table = new Hashtable();
		}

		/// <summary>
		/// The two arrays are index-aligned: values[i] belongs to keys[i]. Their order follows
		/// Hashtable enumeration, which is not the order the XML elements appeared in.
		/// </summary>
		protected virtual void GetParameters(string data, out int[] keys, out string[] values)
		{
			GetXmlData(data);

			int ni=0;
			keys = new int[table.Count];
			values = new string[table.Count];
			foreach(DictionaryEntry entry in table)
			{
				keys[ni] = (int)entry.Key;
				values[ni] = (string)entry.Value;
				ni++;
			}
		}
	}

	class Formatter {
		public static string FormatError(string remarks,
									string module,
									string command,
									string message)
		{
			StringBuilder error = new StringBuilder();
			// Every error reply uses response code 1, a total of 0 and an error id of 0. Only the
			// remarks, module, command and message differ.
			error.Append("<MoExch><Response code=\"1\" /><Result>");
			// SecurityElement.Escape replaces the five XML special characters, so text such as an
			// exception message cannot break the markup.
			error.AppendFormat("<Remarks>{0}</Remarks>",SecurityElement.Escape(remarks));
			error.AppendFormat("<Module>{0}</Module>",SecurityElement.Escape(module));
			error.AppendFormat("<Command>{0}</Command>",SecurityElement.Escape(command));
			error.Append("<Total>0</Total>");
			error.AppendFormat("<Error><ErrId>{0}</ErrId><ErrDesc>{1}</ErrDesc></Error>",0,SecurityElement.Escape(message));
			error.Append("</Result></MoExch>");
			return error.ToString();
		}

		public static string FormatDate(string s)
		{
			// A four-digit year is reordered directly, for example "3/14/2024" becomes
			// "2024-3-14". Otherwise a two-digit year gets a "20" prefix, for example "3/14/24"
			// becomes "2024-3-14". Month and day are not zero-padded, every match in the string is
			// replaced, and text with no such pattern comes back unchanged.
			System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s,@"(\d+)/(\d+)/(\d{4})");
			if(m.Success)
				return System.Text.RegularExpressions.Regex.Replace(s,@"(\d+)/(\d+)/(\d{4})","$3-$1-$2");
			else
				return System.Text.RegularExpressions.Regex.Replace(s,@"(\d+)/(\d+)/(\d+)","20$3-$1-$2");
		}

		public static string FormatDateTime(string dateTime)
		{
			// Convert.ToDateTime parses with the thread's current culture and throws
			// FormatException on unparseable text. The parsed value is then treated as local time
			// and shifted to UTC before formatting.
			DateTime localTm = System.Convert.ToDateTime(dateTime);
			localTm = localTm.ToUniversalTime();
			return localTm.ToString(@"yyyy-MM-dd HH:mm:ss");
		}
	}
}
