// Stand-in for the Exchange business tier component (ElnoTorBTI) and Exchange itself, which can't
// be had: a store held in memory for as long as the process runs, with a mailbox per user (inbox,
// calendar, contacts, tasks, notes) and the address list from gal.txt. Items are fields: the
// handlers' keys and values. Answers are XML in the shape of the page's error answer, with code 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace ElnoTorBTI
{
	public interface ExMail
	{
		string Send(string serverName, string user, string userId, string provider, ref int[] keys, ref string[] values);
		string Reply(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values);
		string ReplyAll(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values);
		string Forward(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values);
		string Read(string serverName, string user, string userId, string iid, string provider, bool markAsRead);
		string Delete(string serverName, string user, string userId, string iid, string provider);
		string List(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count);
		string ListAll(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count);
	}

	public interface ExItems
	{
		string Add(string serverName, string user, string userId, string provider, ref int[] keys, ref string[] values);
		string Edit(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values);
		string Show(string serverName, string user, string userId, string iid, string provider);
		string Delete(string serverName, string user, string userId, string iid, string provider);
		string List(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count);
	}

	public interface ExCalendar : ExItems
	{
		string Accept(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values);
		string Decline(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values);
		string Tentative(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values);
	}

	public interface ExContacts : ExItems
	{
	}

	public interface ExTasks : ExItems
	{
	}

	public interface ExNotes : ExItems
	{
	}

	public interface ExGAL
	{
		string Show(string serverName, string user, string userId, string iid, string provider);
		string List(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count);
	}

	/// <summary>
	/// One folder of every user's mailbox: add, edit, show, delete and list its items.
	/// </summary>
	public abstract class ExFolder
	{
		internal const int KEY_NAME = 100, KEY_EMAIL = 101, KEY_SUBJECT = 102, KEY_BODY = 103, KEY_TO = 106, KEY_READ = 107, KEY_CC = 117, KEY_BCC = 118;
		internal const int KEY_START_DATE = 300, KEY_SUMMARY = 302, KEY_PARTICIPANTS = 309;
		/// <summary>The stand-in's own field for the answer to a meeting request.</summary>
		internal const int KEY_ANSWER = 330;

		internal class Item
		{
			internal string Id;
			internal SortedDictionary<int, string> Fields = new SortedDictionary<int, string>();
		}

		private static readonly Dictionary<string, List<Item>> folders = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
		private static int lastId;
		internal static readonly object Lock = new object();

		private readonly string folderName;

		protected ExFolder(string folderName)
		{
			this.folderName = folderName;
		}

		internal static List<Item> Folder(string user, string folderName)
		{
			if (string.IsNullOrEmpty(user))
				throw new ArgumentException("No User given.");
			List<Item> items;
			if (!folders.TryGetValue(user + "/" + folderName, out items))
				folders.Add(user + "/" + folderName, items = new List<Item>());
			return items;
		}

		internal static Item Find(string user, string folderName, string iid)
		{
			Item item = Folder(user, folderName).FirstOrDefault(i => i.Id == iid);
			if (item == null)
				throw new ArgumentException("No item " + iid + " in " + folderName + " of " + user + ".");
			return item;
		}

		internal static Item Store(string user, string folderName, IDictionary<int, string> fields)
		{
			Item item = new Item();
			item.Id = (++lastId).ToString();
			foreach (KeyValuePair<int, string> field in fields)
				item.Fields[field.Key] = field.Value;
			Folder(user, folderName).Add(item);
			return item;
		}

		internal static void Set(Item item, int[] keys, string[] values)
		{
			for (int i = 0; i < keys.Length; i++)
				item.Fields[keys[i]] = values[i];
		}

		public virtual string Add(string serverName, string user, string userId, string provider, ref int[] keys, ref string[] values)
		{
			lock (Lock)
			{
				Item item = Store(user, folderName, new Dictionary<int, string>());
				Set(item, keys, values);
				return Answer("Add", 1, item);
			}
		}

		public string Edit(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values)
		{
			lock (Lock)
			{
				Item item = Find(user, folderName, iid);
				Set(item, keys, values);
				return Answer("Edit", 1, item);
			}
		}

		public virtual string Show(string serverName, string user, string userId, string iid, string provider)
		{
			lock (Lock)
				return Answer("Show", 1, Find(user, folderName, iid));
		}

		public string Delete(string serverName, string user, string userId, string iid, string provider)
		{
			lock (Lock)
			{
				Folder(user, folderName).Remove(Find(user, folderName, iid));
				return Answer("Delete", 0);
			}
		}

		public virtual string List(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count)
		{
			lock (Lock)
				return List(Folder(user, folderName), filterType, filter, sortBy, start, count);
		}

		/// <summary>
		/// The items whose field numbered filterType contains filter (any field when filterType
		/// is not a number, every item when filter is empty), sorted by the field numbered sortBy,
		/// from the start-th, at most count of them (no limit when count is 0 or less).
		/// </summary>
		internal string List(IEnumerable<Item> items, string filterType, string filter, string sortBy, int start, int count)
		{
			int key, sortKey;
			bool byField = int.TryParse(filterType, out key);
			List<Item> found = items.Where(i => string.IsNullOrEmpty(filter)
				|| (byField ? i.Fields.ContainsKey(key) && i.Fields[key].Contains(filter) : i.Fields.Values.Any(v => v.Contains(filter)))).ToList();
			if (int.TryParse(sortBy, out sortKey))
				found = found.OrderBy(i => i.Fields.ContainsKey(sortKey) ? i.Fields[sortKey] : "", StringComparer.Ordinal).ToList();
			IEnumerable<Item> page = found.Skip(Math.Max(start, 1) - 1);
			if (count > 0)
				page = page.Take(count);
			return Answer("List", found.Count, page.ToArray());
		}

		internal string Answer(string command, int total, params Item[] items)
		{
			StringBuilder xml = new StringBuilder();
			xml.Append("<MoExch><Response code=\"0\" /><Result><Remarks></Remarks>");
			xml.AppendFormat("<Module>{0}</Module><Command>{1}</Command><Total>{2}</Total><Items>", GetType().Name, command, total);
			foreach (Item item in items)
			{
				xml.AppendFormat("<Item><Id>{0}</Id>", item.Id);
				foreach (KeyValuePair<int, string> field in item.Fields)
					xml.AppendFormat("<Field key=\"{0}\">{1}</Field>", field.Key, SecurityElement.Escape(field.Value));
				xml.Append("</Item>");
			}
			xml.Append("</Items></Result></MoExch>");
			return xml.ToString();
		}
	}

	public class ExMailClass : ExFolder, ExMail
	{
		public ExMailClass() : base("inbox")
		{
		}

		/// <summary>
		/// Addresses of a recipient list: "address|#|0;address|#|0".
		/// </summary>
		internal static IEnumerable<string> Addresses(IDictionary<int, string> fields, int key)
		{
			string list;
			if (!fields.TryGetValue(key, out list))
				return new string[0];
			return list.Split(';').Select(r => r.Split(new[] { "|#|" }, StringSplitOptions.None)[0].Trim()).Where(a => a.Length > 0);
		}

		/// <summary>
		/// Puts a copy of the message, from user, in the inbox of each address in To, Cc and Bcc.
		/// </summary>
		internal string Deliver(string command, string user, IDictionary<int, string> fields)
		{
			// the sender needs a mailbox too: a missing User is an error
			Folder(user, "inbox");
			fields[KEY_NAME] = user;
			fields[KEY_EMAIL] = user;
			List<Item> copies = new List<Item>();
			foreach (string address in Addresses(fields, KEY_TO).Concat(Addresses(fields, KEY_CC)).Concat(Addresses(fields, KEY_BCC)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
			{
				Item copy = Store(address, "inbox", fields);
				copy.Fields.Remove(KEY_BCC);
				copy.Fields.Remove(KEY_READ);
				copies.Add(copy);
			}
			return Answer(command, copies.Count, copies.ToArray());
		}

		public string Send(string serverName, string user, string userId, string provider, ref int[] keys, ref string[] values)
		{
			lock (Lock)
			{
				Item message = new Item();
				Set(message, keys, values);
				return Deliver("Send", user, message.Fields);
			}
		}

		/// <summary>
		/// A new message from inbox item iid: the fields given, else the original's subject and body.
		/// </summary>
		private SortedDictionary<int, string> Answering(string user, string iid, int[] keys, string[] values, out Item original)
		{
			original = Find(user, "inbox", iid);
			Item message = new Item();
			foreach (int key in new[] { KEY_SUBJECT, KEY_BODY })
				if (original.Fields.ContainsKey(key))
					message.Fields[key] = original.Fields[key];
			Set(message, keys, values);
			return message.Fields;
		}

		public string Reply(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values)
		{
			lock (Lock)
			{
				Item original;
				SortedDictionary<int, string> message = Answering(user, iid, keys, values, out original);
				message[KEY_TO] = original.Fields[KEY_EMAIL] + "|#|0";
				return Deliver("Reply", user, message);
			}
		}

		public string ReplyAll(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values)
		{
			lock (Lock)
			{
				Item original;
				SortedDictionary<int, string> message = Answering(user, iid, keys, values, out original);
				IEnumerable<string> everyone = new[] { original.Fields[KEY_EMAIL] }.Concat(Addresses(original.Fields, KEY_TO)).Concat(Addresses(original.Fields, KEY_CC));
				message[KEY_TO] = string.Join(";", everyone.Where(a => !string.Equals(a, user, StringComparison.OrdinalIgnoreCase)).Select(a => a + "|#|0"));
				return Deliver("ReplyAll", user, message);
			}
		}

		public string Forward(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values)
		{
			lock (Lock)
			{
				Item original;
				return Deliver("Forward", user, Answering(user, iid, keys, values, out original));
			}
		}

		public string Read(string serverName, string user, string userId, string iid, string provider, bool markAsRead)
		{
			lock (Lock)
			{
				Item item = Find(user, "inbox", iid);
				if (markAsRead)
					item.Fields[KEY_READ] = "1";
				return Answer("Read", 1, item);
			}
		}

		/// <summary>
		/// The inbox's unread items; a filter matches any field.
		/// </summary>
		public override string List(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count)
		{
			lock (Lock)
				return List(Folder(user, "inbox").Where(i => !i.Fields.ContainsKey(KEY_READ) || i.Fields[KEY_READ] != "1"), null, filter, sortBy, start, count);
		}

		/// <summary>
		/// All the inbox's items, read or not; a filter matches any field.
		/// </summary>
		public string ListAll(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count)
		{
			lock (Lock)
				return List(Folder(user, "inbox"), null, filter, sortBy, start, count);
		}
	}

	public class ExCalendarClass : ExFolder, ExCalendar
	{
		public ExCalendarClass() : base("calendar")
		{
		}

		/// <summary>
		/// Adds the appointment; with participants ("dummy|#|address|#|0,…") the meeting request
		/// also goes to each participant's inbox.
		/// </summary>
		public override string Add(string serverName, string user, string userId, string provider, ref int[] keys, ref string[] values)
		{
			string answer = base.Add(serverName, user, userId, provider, ref keys, ref values);
			lock (Lock)
			{
				Item meeting = Folder(user, "calendar").Last();
				string participants;
				if (meeting.Fields.TryGetValue(KEY_PARTICIPANTS, out participants))
				{
					foreach (string participant in participants.Split(','))
					{
						Item request = Store(participant.Split(new[] { "|#|" }, StringSplitOptions.None)[1], "inbox", meeting.Fields);
						request.Fields[KEY_NAME] = user;
						request.Fields[KEY_EMAIL] = user;
						if (meeting.Fields.ContainsKey(KEY_SUMMARY))
							request.Fields[KEY_SUBJECT] = meeting.Fields[KEY_SUMMARY];
					}
				}
			}
			return answer;
		}

		/// <summary>
		/// Records the answer on the meeting request (inbox item iid); an accepted or tentative
		/// meeting also goes into the user's calendar.
		/// </summary>
		private string Respond(string command, string answer, bool toCalendar, string user, string iid)
		{
			lock (Lock)
			{
				Item request = Find(user, "inbox", iid);
				if (!request.Fields.ContainsKey(KEY_START_DATE))
					throw new ArgumentException("Item " + iid + " is not a meeting request.");
				request.Fields[KEY_ANSWER] = answer;
				if (!toCalendar)
					return Answer(command, 1, request);
				return Answer(command, 1, Store(user, "calendar", request.Fields));
			}
		}

		public string Accept(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values)
		{
			return Respond("Accept", "ACCEPTED", true, user, iid);
		}

		public string Decline(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values)
		{
			return Respond("Decline", "DECLINED", false, user, iid);
		}

		public string Tentative(string serverName, string user, string userId, string iid, string provider, ref int[] keys, ref string[] values)
		{
			return Respond("Tentative", "TENTATIVE", true, user, iid);
		}
	}

	public class ExContactsClass : ExFolder, ExContacts
	{
		public ExContactsClass() : base("contacts")
		{
		}
	}

	public class ExTasksClass : ExFolder, ExTasks
	{
		public ExTasksClass() : base("tasks")
		{
		}
	}

	public class ExNotesClass : ExFolder, ExNotes
	{
		public ExNotesClass() : base("notes")
		{
		}
	}

	/// <summary>
	/// The address list: gal.txt, a tab-separated file of entries (id, then the fields whose keys
	/// its first line names), the same for every user.
	/// </summary>
	public class ExGALClass : ExFolder, ExGAL
	{
		private static List<Item> entries;

		public ExGALClass() : base("gal")
		{
		}

		private static List<Item> Entries()
		{
			if (entries == null)
			{
				using (StreamReader reader = new StreamReader(typeof(ExGALClass).Assembly.GetManifestResourceStream("ElnoTorBTI.gal.txt")))
				{
					string[] keys = reader.ReadLine().Split('\t');
					entries = new List<Item>();
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						string[] values = line.Split('\t');
						Item entry = new Item();
						entry.Id = values[0];
						for (int i = 1; i < keys.Length; i++)
							entry.Fields[int.Parse(keys[i])] = values[i];
						entries.Add(entry);
					}
				}
			}
			return entries;
		}

		public override string Show(string serverName, string user, string userId, string iid, string provider)
		{
			lock (Lock)
			{
				Item entry = Entries().FirstOrDefault(e => e.Id == iid);
				if (entry == null)
					throw new ArgumentException("No address list entry " + iid + ".");
				return Answer("Show", 1, entry);
			}
		}

		public override string List(string serverName, string user, string userId, string folder, string provider, string filterType, string filter, string sortBy, int start, int count)
		{
			lock (Lock)
				return List(Entries(), filterType, filter, sortBy, start, count);
		}
	}
}
