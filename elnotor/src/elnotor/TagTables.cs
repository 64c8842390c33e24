/*
 * Shared static tag lookup tables. The handlers fill ContactTags, CalendarTags and TaskTags on
 * their first parse.
 */
using System.Collections;

namespace elnotor
{
	internal class TagTables
	{
		internal static Hashtable	FirstTags;
		internal static Hashtable	SecondTags;
		internal static Hashtable	ThirdTags;
		internal static Hashtable	ContactTags;
		internal static Hashtable	CalendarTags;
		internal static Hashtable	TaskTags;
	}
}
