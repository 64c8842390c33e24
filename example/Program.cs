// Example program for the libraries: takes a command and its input on the command line and
// makes the library call (see README.md).
using System;
using Framework.Eventlog;
using fwEventlog;
using POConfig;
using POConnectorRemoterHTTP;
using fwError.Error;
using PODirectory;

namespace Example
{
	class Program
	{
		/// <summary>
		/// Exit code 0 means the command ran, 1 that the remote call threw ApplicationException,
		/// and 2 that the first argument was missing or not one of the five commands.
		/// </summary>
		static int Main(string[] args)
		{
			switch (args.Length > 0 ? args[0] : "")
			{
				case "log":
					// Enum.Parse needs args[2] to be an EventLogType member name or number,
					// matched case-sensitively; anything else throws ArgumentException.
					new ApplicationLog().LogEvent(args[1], (EventLogType)Enum.Parse(typeof(EventLogType), args[2]), args[3]);
					return 0;
				case "config":
					Print(new POConfigFile().GetSectionArray(args[1]));
					return 0;
				case "remote":
					try
					{
						Console.WriteLine(new RemoterHTTP().Execute(args[1], args[2], args[3], args[4]));
						return 0;
					}
					catch (ApplicationException e)
					{
						int number;
						string source, description;
						// The exception's message is split into a number, a source and a
						// description, which are printed one per line.
						ErrorFormatter.GetErrorInfo(e.Message, out number, out source, out description);
						Console.WriteLine("{0}\n{1}\n{2}", number, source, description);
						return 1;
					}
				case "userdata":
				case "clean":
					// Both commands share one POUsers, which is disposed when the block ends.
					using (POUsers users = new POUsers())
					{
						if (args[0] == "clean")
							users.Clean();
						else
							Print(users.GetUserData(args[1]));
					}
					return 0;
			}
			Console.Error.WriteLine("usage: Example.exe log MESSAGE TYPE SOURCE | config SECTION | remote USERID XML REQUESTTYPE MAILSERVER | userdata HOSTUSERID | clean");
			return 2;
		}

		static void Print(string[] lines)
		{
			// A null array prints nothing.
			if (lines != null)
				foreach (string line in lines)
					Console.WriteLine(line);
		}
	}
}
