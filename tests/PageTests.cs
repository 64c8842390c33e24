/*
 * Drives the elnotor handlers end to end: HandlerFactory returns a handler per module name, and
 * each command answers an XML response. Each test uses a fresh GUID-based user so items from other
 * runs never appear, and makes further users by prefixing it, e.g. "b" + user. Ids requires
 * response code 0 and collects every Id element. Field reads one Field element by numeric key, or
 * null when absent. Failing commands answer code 1.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using elnotor;
using Xunit;

namespace Tests
{
	public class PageTests
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own user.
		/// </summary>
		private readonly string user = "u" + Guid.NewGuid().ToString("N") + "@x";

		private static string Run(string module, string command, string iid, string xml)
		{
			return HandlerFactory.CreateHandler(module).ExecuteQuery("1", "ex1", command, iid, xml);
		}

		private string Data(string fields, string who = null)
		{
			return "<Data><User>" + (who ?? user) + "</User>" + fields + "</Data>";
		}

		private static string[] Ids(string answer)
		{
			Assert.Contains("<Response code=\"0\" />", answer);
			// The success check comes first, so a failed command fails the test here instead of
			// yielding an empty id list.
			return Regex.Matches(answer, "<Id>([^<]*)</Id>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
		}

		private static string Field(string answer, int key)
		{
			Match m = Regex.Match(answer, "<Field key=\"" + key + "\">([^<]*)</Field>");
			return m.Success ? m.Groups[1].Value : null;
		}

		[Fact]
		public void MailGoesToEveryRecipientAndIsRepliedAndRead()
		{
			string bob = "b" + user, cho = "c" + user, dan = "d" + user, eve = "e" + user, fay = "f" + user, gus = "g" + user;
			// The message goes to bob in To, cho in To with an empty Email but a Name, dan and eve
			// in Cc, and fay and gus in Bcc. The checks below show each of the six gets exactly
			// one inbox item, cho through the Name.
			Run("MAIL", "ADD", "", Data("<Action>SEND</Action><To><Email>" + bob + "</Email></To><To><Email></Email><Name>" + cho + "</Name></To><Cc><Email>" + dan + "</Email></Cc><Cc><Email>" + eve + "</Email></Cc>" +
				"<Bcc><Email>" + fay + "</Email></Bcc><Bcc><Email>" + gus + "</Email></Bcc><Subject>Hi</Subject><Body>Text</Body>"));

			string received = Ids(Run("FOLDER", "LISTING", "INBOX", Data("", cho))).Single();
			foreach (string other in new[] { bob, dan, eve, fay, gus })
				Assert.Single(Ids(Run("FOLDER", "LISTING", "INBOX", Data("", other))));

			// cho's reply lands in the sender's inbox with the original subject under key 102 and
			// the reply body under key 103.
			Run("MAIL", "ADD", received, Data("<Action>REPLY</Action><Body>Thanks</Body>", cho));
			string reply = Run("FOLDER", "LISTING", "INBOX", Data(""));
			Assert.Equal("Hi", Field(reply, 102));
			Assert.Equal("Thanks", Field(reply, 103));

			// SHOW with MarkAsRead answers key 107 as "1". Afterwards LISTING leaves the read mail
			// out, while LISTINGALL still lists it.
			Assert.Equal("1", Field(Run("MAIL", "SHOW", received, Data("<MarkAsRead>true</MarkAsRead>", cho)), 107));
			Assert.Empty(Ids(Run("FOLDER", "LISTING", "INBOX", Data("", cho))));
			Assert.Single(Ids(Run("FOLDER", "LISTINGALL", "INBOX", Data("", cho))));
		}

		[Fact]
		public void AcceptedMeetingRequestGoesIntoTheCalendar()
		{
			string bob = "b" + user;
			// Each participant receives a request in the inbox. ACCEPT on that request puts the
			// item into the participant's calendar, found by filtering USERCALENDAR on its date;
			// key 302 holds the summary.
			Run("CALENDAR", "ADD", "", Data("<StartDate>12/24/2026</StartDate><Summary>Party</Summary><Participants><Email>" + bob + "</Email></Participants>"));
			string request = Ids(Run("FOLDER", "LISTING", "INBOX", Data("", bob))).Single();

			Run("MAIL", "ADD", request, Data("<Action>ACCEPT</Action>", bob));

			string calendar = Run("FOLDER", "LISTING", "USERCALENDAR", Data("<Filter>12/24/2026</Filter>", bob));
			Assert.Equal("Party", Field(calendar, 302));
		}

		[Fact]
		public void TaskIsAddedEditedShownAndDeleted()
		{
			// ADD answers the new item's id. Dates go in as month/day/year and come back as
			// yyyy-MM-dd: DueDate 12/20/2026 reads back as 2026-12-20 under key 502, and
			// DateCompleted under 503.
			string id = Ids(Run("TASKS", "ADD", "", Data("<Subject>Report</Subject><DateCompleted>12/21/2026</DateCompleted><DueDate>12/20/2026</DueDate>"))).Single();

			// An EDIT that gives only Status leaves the subject and dates as they were.
			Run("TASKS", "EDIT", id, Data("<Status>2</Status>"));
			string shown = Run("TASKS", "SHOW", id, Data(""));
			Assert.Equal("Report", Field(shown, 501));
			Assert.Equal("2026-12-20", Field(shown, 502));
			Assert.Equal("2026-12-21", Field(shown, 503));
			Assert.Equal("2", Field(shown, 505));

			Run("TASKS", "DELETE", id, Data(""));
			// After DELETE, a SHOW of the same id answers code 1.
			Assert.Contains("<Response code=\"1\" />", Run("TASKS", "SHOW", id, Data("")));
		}

		[Fact]
		public void NotesAreListedFromStartToCount()
		{
			Run("NOTES", "ADD", "", Data("<Text>one</Text>"));
			string second = Ids(Run("NOTES", "ADD", "", Data("<Text>two</Text>"))).Single();
			Run("NOTES", "ADD", "", Data("<Text>three</Text>"));

			// Start 2 with Count 1 returns only the middle one of three notes, so Start counts
			// from 1. Total still counts all three.
			string page = Run("NOTES", "LISTING", "", Data("<Start>2</Start><Count>1</Count>"));

			Assert.Equal(new[] { second }, Ids(page));
			Assert.Contains("<Total>3</Total>", page);
		}

		[Fact]
		public void ContactEditKeepsTheFieldsItDoesNotGive()
		{
			string id = Ids(Run("CONTACTS", "ADD", "", Data("<FullName><FirstName>Bob</FirstName><LastName>Ray</LastName></FullName><DefaultAddress>Business</DefaultAddress>"))).Single();

			// EDIT keeps what it isn't given: first and last name (keys 200, 201) and the default
			// address survive, "Business" reading back as "2" under key 228.
			Run("CONTACTS", "EDIT", id, Data("<Phone><Mobile>555</Mobile></Phone>"));

			string shown = Run("CONTACTS", "SHOW", id, Data(""));
			Assert.Equal("Bob", Field(shown, 200));
			Assert.Equal("Ray", Field(shown, 201));
			Assert.Equal("2", Field(shown, 228));
			Assert.Equal("555", Field(shown, 216));
			// Two Email elements in one edit make the command answer code 1.
			Assert.Contains("<Response code=\"1\" />", Run("CONTACTS", "EDIT", id, Data("<Email>a@x</Email><Email>b@x</Email>")));
		}

		[Fact]
		public void CalendarDateAndTimeJoinInEitherOrder()
		{
			// Date and time are given as separate elements in either order and joined: StartTime
			// 10:00 before StartDate 12/24/2026 gives "2026-12-24 10:00". The two-digit year 26
			// reads as 2026.
			string id = Ids(Run("CALENDAR", "ADD", "", Data("<StartTime>10:00</StartTime><StartDate>12/24/2026</StartDate><EndDate>12/24/26</EndDate><EndTime>11:00</EndTime>"))).Single();

			string shown = Run("CALENDAR", "SHOW", id, Data(""));
			Assert.Equal("2026-12-24 10:00", Field(shown, 300));
			Assert.Equal("2026-12-24 11:00", Field(shown, 301));
		}

		[Fact]
		public void AddressListEntryIsShown()
		{
			Assert.Equal("bob@example.com", Field(Run("GAL", "SHOW", "gal2", Data("")), 220));
		}

		[Fact]
		public void FolderFiltersByFilterTypeAndPages()
		{
			Run("CONTACTS", "ADD", "", Data("<FullName><FirstName>Ann</FirstName><LastName>Ray</LastName></FullName>"));
			Run("CONTACTS", "ADD", "", Data("<FullName><FirstName>Ray</FirstName><LastName>Lee</LastName></FullName>"));
			Run("CONTACTS", "ADD", "", Data("<FullName><FirstName>Cho</FirstName><LastName>Ray</LastName></FullName>"));

			// SURNAME matches only last names, so Ray Lee is left out and Total is 2 though the
			// page holds one row. With SortBy 200 and Start 1, that row is Cho.
			string page = Run("FOLDER", "LISTING", "CONTACTS", Data("<Filter filter-type=\"SURNAME\">Ray</Filter><SortBy>200</SortBy><Start>1</Start><Count>1</Count>"));

			Assert.Contains("<Total>2</Total>", page);
			Assert.Equal("Cho", Field(page, 200));
		}

		[Fact]
		public void UnknownModuleThrowsAndUnknownCommandOrUserAnswerTheError()
		{
			Assert.Throws<ApplicationException>(() => HandlerFactory.CreateHandler("BOGUS"));
			// An unknown module throws from the factory. An unknown command instead answers an
			// error document, and data without a User element answers code 1.
			Assert.Contains("<ErrDesc>Command Not Supported</ErrDesc>", Run("TASKS", "BOGUS", "", Data("")));
			Assert.Contains("<Response code=\"1\" />", Run("NOTES", "ADD", "", "<Data><Text>x</Text></Data>"));
		}

		[Fact]
		public void FormatterTurnsUsDatesAroundAndTimesToUtc()
		{
			// FormatDate reads month/day/year with two- or four-digit years. FormatDateTime takes
			// local time and answers UTC, so the expected value is built from the machine's time
			// zone.
			Assert.Equal("2026-12-24", Formatter.FormatDate("12/24/2026"));
			Assert.Equal("2026-12-24", Formatter.FormatDate("12/24/26"));
			Assert.Equal(new DateTime(2026, 12, 24, 10, 0, 0, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), Formatter.FormatDateTime("2026-12-24 10:00"));
		}
	}
}
