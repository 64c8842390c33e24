/*
 * Tests the framework libraries in turn: event logging, the configuration reader, the HTTP
 * remoter, error XML and file watching. Tests that depend on configuration call TestConfig.Init
 * first, so its static constructor has copied the sample file and set global:hostconfigfile and
 * the event log folder. The remoter tests edit the routing URL through TestConfig.SetRoutingUrl
 * and point it at a local Endpoint. ExecuteUntil then retries, because the new URL is reloaded
 * only after the file changes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Framework.Eventlog;
using fwError.Error;
using fwEventlog;
using fwFileHandling;
using POConfig;
using POConnectorRemoterHTTP;
using Xunit;

namespace Tests
{
	public class ApplicationLogTests
	{
		/// <summary>
		/// The last case passes the undefined enum value 0 and expects an Information entry.
		/// </summary>
		[Theory]
		[InlineData(EventLogType.Information, EventLogEntryType.Information)]
		[InlineData(EventLogType.Warning, EventLogEntryType.Warning)]
		[InlineData(EventLogType.Error, EventLogEntryType.Error)]
		[InlineData((EventLogType)0, EventLogEntryType.Information)]
		public void LogEventCreatesSourceAndWritesEntryOfItsType(EventLogType type, EventLogEntryType expected)
		{
			TestConfig.Init();
			// A new GUID-named source ensures the source doesn't exist yet, so SourceExists proves
			// LogEvent created it and Single finds only this run's entry.
			string source = "Test" + Guid.NewGuid().ToString("N");

			new ApplicationLog().LogEvent("event of " + source, type, source);

			Assert.True(EventLog.SourceExists(source));
			EventLogEntry entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Single(e => e.Source == source);
			Assert.Equal(expected, entry.EntryType);
			Assert.Equal("event of " + source, entry.Message);
		}
	}

	public class POConfigFileTests
	{
		[Fact]
		public void GetSectionArrayJoinsKeyAndValue()
		{
			TestConfig.Init();
			string[] root = new POConfigFile().GetSectionArray("root");

			// Each entry is a key and its value joined by "|#|". The port is matched as \d+
			// because the RemoterHTTP tests rewrite the URL with an Endpoint's port.
			Assert.Matches(@"^mPimRoutingUrl\|#\|http://127\.0\.0\.1:\d+/Routing\.aspx$", Assert.Single(root));
		}

		[Fact]
		public void SectionNamesIgnoreCaseEmptyIsRootUnknownThrows()
		{
			TestConfig.Init();
			POConfigFile config = new POConfigFile();

			// "SESSION" and "Session" find the same section, and a blank name maps to the root
			// section. An unknown section name throws ArgumentException.
			Assert.Equal("20", config.GetSection("SESSION")["SessionManager.Timeout"]);
			Assert.Equal(2, config.GetSection("Session").Count);
			Assert.True(config.GetSection(" ").ContainsKey("mPimRoutingUrl"));
			Assert.Throws<ArgumentException>(() => config.GetSection("users"));
		}

		[Fact]
		public void UserDbSectionKeysChildrenByParent()
		{
			TestConfig.Init();
			Hashtable userDb = new POConfigFile().GetSection("userdb");

			// Nested elements are flattened into keys that join parent and child with a colon,
			// e.g. Users under Source becomes "Source:Users". Direct children keep their bare
			// names.
			Assert.Equal("UserDB", userDb["Catalog"]);
			Assert.Equal("vwUsers", userDb["Source:Users"]);
			Assert.Equal("vwUserParameters", userDb["Source:Parameters"]);
		}

		[Fact]
		public void MissingFileThrowsAndIsReadOnceItIsThere()
		{
			TestConfig.Init();
			string later = Path.Combine(TestConfig.Folder, "later.xml");
			// Points the configuration at a file that doesn't exist yet. The finally restores the
			// path because later tests in this process read the same variable.
			Environment.SetEnvironmentVariable("global:hostconfigfile", later);
			try
			{
				POConfigFile config = new POConfigFile();
				// The same instance is reused after the copy, which shows that the failed read
				// isn't remembered and the file is read once it exists.
				Assert.ThrowsAny<IOException>(() => config.GetSectionArray("root"));

				File.Copy(TestConfig.ConfigFile, later);
				Assert.Single(config.GetSectionArray("root"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("global:hostconfigfile", TestConfig.ConfigFile);
			}
		}
	}

	public class RemoterHTTPTests
	{
		[Fact]
		public void ExecutePostsWithHeadersAndReturnsAnswer()
		{
			TestConfig.Init();
			using (Endpoint endpoint = new Endpoint("<answer>ok</answer>"))
			{
				TestConfig.SetRoutingUrl(endpoint.Url);
				// Headers.Last() is the request that finally reached this endpoint after the URL
				// reload.
				string answer = ExecuteUntil(endpoint, "42", "<Data/>", "GETMAIL", "mail1");

				Assert.Equal("<answer>ok</answer>", answer);
				var headers = endpoint.Headers.Last();
				Assert.Equal("42", headers["IdUser"]);
				// TargetURL and ApplicationId are fixed values. IdUser, RequestType and
				// MailServerName come from Execute's arguments, and the XML is sent as the body.
				Assert.Equal("ConnectorHTTP.aspx", headers["TargetURL"]);
				Assert.Equal("mPim", headers["ApplicationId"]);
				Assert.Equal("GETMAIL", headers["RequestType"]);
				Assert.Equal("mail1", headers["MailServerName"]);
				Assert.Equal("<Data/>", endpoint.Bodies.Last());
			}
		}

		[Fact]
		public void EditedRoutingUrlIsUsedByNextCall()
		{
			TestConfig.Init();
			using (Endpoint first = new Endpoint("first"))
			using (Endpoint second = new Endpoint("second"))
			{
				TestConfig.SetRoutingUrl(first.Url);
				Assert.Equal("first", ExecuteUntil(first, "1", "<a/>", "T", ""));
				// An empty mail server name sends no MailServerName header, so the indexer returns
				// null.
				Assert.Null(first.Headers.Last()["MailServerName"]);

				TestConfig.SetRoutingUrl(second.Url);
				Assert.Equal("second", ExecuteUntil(second, "1", "<a/>", "T", ""));
			}
		}

		[Fact]
		public void FailureThrowsErrorXmlWithStepNumber()
		{
			TestConfig.Init();
			// FreePort gives a port nothing listens on, so the POST can't connect. Only one call
			// is made, so the sleep first gives the watcher time to load this URL.
			TestConfig.SetRoutingUrl("http://127.0.0.1:" + Endpoint.FreePort() + "/Routing.aspx");
			Thread.Sleep(1000);

			ApplicationException e = Assert.Throws<ApplicationException>(() => new RemoterHTTP().Execute("7", "<a/>", "T", "m"));

			int number;
			string source, description;
			// The exception message is the error XML. GetErrorInfo reads back number 52302 and the
			// source in "Namespace.Class::Method" form.
			ErrorFormatter.GetErrorInfo(e.Message, out number, out source, out description);
			Assert.Equal(52302, number);
			Assert.Equal("POConnectorRemoterHTTP.RemoterHTTP::Execute", source);
			Assert.NotEmpty(description);
		}

		/// <summary>
		/// The watcher reloads the URL a moment after the file is written; calls until the
		/// endpoint has answered.
		/// </summary>
		private static string ExecuteUntil(Endpoint endpoint, string userId, string xml, string requestType, string mailServer)
		{
			// Retries every 100 ms. An answer counts only once this endpoint has recorded a
			// request, since an earlier answer may come from the previous URL. On the 51st try (i
			// = 50) it returns whatever it got or rethrows the error.
			for (int i = 0; ; i++)
			{
				try
				{
					string answer = new RemoterHTTP().Execute(userId, xml, requestType, mailServer);
					if (endpoint.Headers.Count > 0 || i >= 50)
						return answer;
				}
				catch (ApplicationException)
				{
					if (i >= 50)
						throw;
				}
				Thread.Sleep(100);
			}
		}
	}

	public class ErrorFormatterTests
	{
		[Fact]
		public void CreatedErrorReadsBack()
		{
			Hashtable parameters = new Hashtable();
			// The value contains "<", which CreateXmlError escapes as &lt; in the parameter
			// element, while the description's "&" reads back unchanged.
			parameters.Add("userID", "a<b");

			string xml = ErrorFormatter.CreateXmlError(52305, "Src::Method", "went & wrong", parameters);

			int number;
			string source, description;
			ErrorFormatter.GetErrorInfo(xml, out number, out source, out description);
			Assert.Equal(52305, number);
			Assert.Equal("Src::Method", source);
			Assert.Equal("went & wrong", description);
			Assert.Contains("<p><n>userID</n><v>a&lt;b</v></p>", xml);
		}

		[Fact]
		public void ErrorWithoutErrElementThrows()
		{
			int number;
			string source, description;
			// Input lacking the err element ends in a NullReferenceException rather than a
			// descriptive error.
			Assert.Throws<NullReferenceException>(() => ErrorFormatter.GetErrorInfo("<OERR><info/></OERR>", out number, out source, out description));
		}
	}

	public class FileDependencyTests
	{
		[Fact]
		public void WritingTheFileRaisesOnFileChange()
		{
			string file = Path.Combine(TestConfig.Folder, "watched.txt");
			// The file must exist before FileDependency is built (see MissingFileThrows). The
			// handler records the changed file's name and signals the event, which the test waits
			// on for up to 5 seconds.
			File.WriteAllText(file, "one");
			ManualResetEvent changed = new ManualResetEvent(false);
			string name = null;
			FileDependency dependency = new FileDependency(file);
			dependency.OnFileChange += (sender, e) => { name = e.Name; changed.Set(); };

			File.WriteAllText(file, "two");

			Assert.True(changed.WaitOne(5000));
			Assert.Equal("watched.txt", name);
		}

		[Fact]
		public void MissingFileThrows()
		{
			Assert.Throws<FileNotFoundException>(() => new FileDependency(Path.Combine(TestConfig.Folder, "none.txt")));
		}
	}
}
