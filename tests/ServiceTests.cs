/*
 * Tests the scheduling service and the directory users against the database at Db.Connection.
 * Results are checked through table counts, cache files in the configured CacheFolder and the
 * service's event log entries. ServiceHost exposes ServiceControl's protected start, pause,
 * continue and stop handlers so tests can call them directly. The constructors seed rows with
 * INSERT OR REPLACE, so repeated runs begin from the same settings and users.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using fwScheduler.Service;
using PODirectory;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Rows for the SQL Server stand-in that test.sh starts, and the service's event log entries.
	/// </summary>
	internal static class Db
	{
		internal const string Connection = "Server=tcp:127.0.0.1,14330;Database=Test;User id=po;Password=po;";
		internal static readonly string CacheFolder = ConfigurationManager.AppSettings["CacheFolder"];

		internal static void Run(string sql)
		{
			using (SqlConnection connection = new SqlConnection(Connection))
			{
				connection.Open();
				new SqlCommand(sql, connection).ExecuteNonQuery();
			}
		}

		internal static int Count(string sql)
		{
			using (SqlConnection connection = new SqlConnection(Connection))
			{
				connection.Open();
				// ExecuteScalar returns the first column of the first row; the int cast fits the
				// Count(*) queries used here.
				return (int)new SqlCommand(sql, connection).ExecuteScalar();
			}
		}

		internal static EventLogEntry[] ServiceEntries(string text)
		{
			return new EventLog("Application").Entries.Cast<EventLogEntry>()
				.Where(e => e.Source == ServiceControl.ServiceControlName && e.Message.Contains(text)).ToArray();
		}

		internal static bool WaitFor(Func<bool> condition)
		{
			// Up to 100 checks 100 ms apart, about ten seconds, then a final check, so a condition
			// that turns true during the last sleep still counts.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}
	}

	internal class ServiceHost : ServiceControl
	{
		internal void Start() { OnStart(new string[0]); }
		internal void Pause() { OnPause(); }
		internal void Continue() { OnContinue(); }
		internal void Stop() { OnStop(); }
	}

	public class ServiceTests
	{
		public ServiceTests()
		{
			TestConfig.Init();
			Directory.CreateDirectory(Db.CacheFolder);
			// Sets SessionTimeout to 3 so that sessions created ten minutes ago exceed it while a
			// new one does not.
			Db.Run("INSERT OR REPLACE INTO fwtSystemSetting VALUES (76, 'SessionTimeout', 'Session', 'int', '3')");
		}

		[Fact]
		public void ServiceStartsLogsOnToMailStoreAndLogsOffAtStop()
		{
			string logon = Path.Combine(Db.CacheFolder, Environment.MachineName + ".logon");
			ServiceHost service = new ServiceHost();

			service.Start();
			// The log entry is awaited before the test checks the .logon file that
			// CacheHelperClass.Logon writes; Stop must reach Logoff, which deletes it.
			Assert.True(Db.WaitFor(() => Db.ServiceEntries("Exchange Store Added:" + Environment.MachineName).Length > 0));
			Assert.True(File.Exists(logon));
			service.Pause();
			service.Continue();
			service.Stop();

			Assert.False(File.Exists(logon));
		}

		[Fact]
		public void DoWorkRemovesStaleSessionsAndTheirCachedConnections()
		{
			// S1 and S2 are past the timeout and F1 is fresh. S3 has data but no session row.
			// Cache files 11 (S1), 13 (S3) and 21 (F1) exist, and key case differs between rows.
			// The asserts show one tick removes 11 and 13, the S1 and S2 sessions and all S1–S3
			// data, but keeps F1's file and data.
			Db.Run("INSERT INTO fwtSession (TicketID, CreationDate) VALUES ('S1', datetime('now', '-10 minutes')), ('S2', datetime('now', '-10 minutes'))\n" +
				"INSERT INTO fwtSession (TicketID) VALUES ('F1')\n" +
				"INSERT INTO fwtSessionData VALUES ('S1', 'G_Store:CacheId', '11'), ('S1', 'g_user:hostuserid', '5'), ('S1', 'store:remoteconnector', 'rc'), " +
				"('S2', 'g_user:hostuserid', '6'), ('S3', 'g_store:cacheid', '13'), ('F1', 'g_store:cacheid', '21')");
			foreach (string cacheId in new[] { "11", "13", "21" })
				File.WriteAllText(Path.Combine(Db.CacheFolder, cacheId), "");

			ScheduledWorker worker = Worker();
			// DoWork is called directly with null arguments to run one tick without waiting for
			// the schedule.
			worker.DoWork(null, null);
			worker.StopService();

			Assert.False(File.Exists(Path.Combine(Db.CacheFolder, "11")));
			Assert.False(File.Exists(Path.Combine(Db.CacheFolder, "13")));
			Assert.True(File.Exists(Path.Combine(Db.CacheFolder, "21")));
			Assert.Equal(0, Db.Count("Select Count(*) From fwtSession Where TicketID In ('S1', 'S2')"));
			Assert.Equal(0, Db.Count("Select Count(*) From fwtSessionData Where TicketID In ('S1', 'S2', 'S3')"));
			Assert.Equal(1, Db.Count("Select Count(*) From fwtSessionData Where TicketID = 'F1'"));
		}

		[Fact]
		public void NonNumericCacheIdEndsTheTickWithAnError()
		{
			// The entry must carry the parse exception's message after "DoWork - ", and exactly
			// once.
			Db.Run("INSERT INTO fwtSessionData VALUES ('X1', 'g_store:cacheid', 'abc')");

			ScheduledWorker worker = Worker();
			worker.DoWork(null, null);
			worker.StopService();

			Assert.Single(Db.ServiceEntries("DoWork - Input string was not in a correct format"));
		}

		[Fact]
		public void TickWithDatabaseDownLogsItsError()
		{
			// A FreePort port has no listener, so connecting fails after the 2-second timeout. The
			// entry starts with "Down" and "Worker", as given to the constructor.
			string down = "Server=tcp:127.0.0.1," + Endpoint.FreePort() + ";Connect Timeout=2;";
			ScheduledWorker worker = new ScheduledWorker(down, down, 0, "Down", "Worker", "", "", DateTime.Now, false);
			worker.StartService();
			worker.DoWork(null, null);
			worker.StopService();

			EventLogEntry entry = Db.ServiceEntries("Down: Worker: DoWork - ").Single();
			Assert.Equal(EventLogEntryType.Error, entry.EntryType);
		}

		private static ScheduledWorker Worker()
		{
			string connection = Db.Connection;
			// Each test starts the worker here and stops it after its single tick.
			ScheduledWorker worker = new ScheduledWorker(connection, connection, 0, "Scheduled Worker", "Cleans the Session Database", "", "", DateTime.Now, false);
			worker.StartService();
			return worker;
		}
	}

	public class POUsersTests
	{
		public POUsersTests()
		{
			TestConfig.Init();
			Db.Run("INSERT OR REPLACE INTO vwUsers VALUES (100, 'Ann', 'Lee')\n" +
				"DELETE FROM vwUserParameters WHERE idUser = 100\n" +
				"INSERT INTO vwUserParameters VALUES (100, 'lang', 'en'), (100, 'tz', 'CET')");
		}

		[Fact]
		public void GetUserDataGivesNamesAndParameters()
		{
			// Names and each parameter come back as "key|#|value" pairs in no fixed order, hence
			// the sort. An unknown user id gives an empty array.
			string[] data = new POUsers().GetUserData("100");

			Assert.Equal(new[] { "firstname|#|Ann", "lang|#|en", "lastname|#|Lee", "tz|#|CET" }, data.OrderBy(s => s).ToArray());
			Assert.Empty(new POUsers().GetUserData("999"));
		}

		[Fact]
		public void CleanRemovesDirectoryUsersTheUserDatabaseNoLongerHas()
		{
			// User 100 exists in vwUsers but 101 doesn't, so Clean deletes only 101 from fwtUser.
			// The same instance still answers user data afterwards.
			Db.Run("INSERT OR REPLACE INTO fwtUser VALUES (100, 'ann')\nINSERT OR REPLACE INTO fwtUser VALUES (101, 'gone')");

			POUsers users = new POUsers();
			users.Clean();

			Assert.Equal(1, Db.Count("Select Count(*) From fwtUser Where HostUserID = 100"));
			Assert.Equal(0, Db.Count("Select Count(*) From fwtUser Where HostUserID = 101"));
			Assert.Contains("firstname|#|Ann", users.GetUserData("100"));
		}
	}
}
