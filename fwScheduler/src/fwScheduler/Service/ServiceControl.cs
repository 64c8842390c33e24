using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Configuration;
using System.Timers;
using System.Reflection;

using fwDBRoutingNET;
using fwCacheHelperCom;

namespace fwScheduler.Service
{
	public class ServiceControl : System.ServiceProcess.ServiceBase
	{
		public static readonly string ServiceControlName = "fwSchedulerService";
		public static readonly string ServiceControlDesc = "Scheduler Service";

		private ScheduledWorker	workerReference;
		private string serviceName = ServiceControlName;
		private string serviceDesc = ServiceControlDesc;

		public ServiceControl()
		{
			base.CanPauseAndContinue = true;
			base.CanStop = true;
			base.ServiceName = this.serviceName;
			base.AutoLog = true;
		}

		// The main entry point for the process
		static void Main() 
		{
			System.ServiceProcess.ServiceBase.Run(new ServiceControl());
		}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			string dbConSession = String.Empty;
			string dbConDirectory = String.Empty;
			int sessionTimeOut = 0;
			string asmDirCleanerLocation = String.Empty;
			string asmDirCleanerTypeName = String.Empty;
			bool cacheMailSession = false; //switch that decides wheter to populate the mail session cache or not
			DateTime dirRunCleanJobAt;
			DBRoutingClass dbRouting = null;

			try
			{
				dbRouting = new DBRoutingClass();

				/// Two connection strings because I could not find a way to make the connection
				/// string don't have the database in it, so the store procedure call have the multiple
				/// databases name it
				dbConSession = dbRouting.GetSessionConnection( 1 );
				// The OLE DB "Provider=...;" entry is cut out because SqlConnection rejects that
				// keyword. The entry runs from "Provider" up to the next ';', or to the end of the
				// string when it is the last one with no ';' after it.
				int indexOf = dbConSession.IndexOf("Provider");
				if (indexOf != -1)
				{
					int endIndexOf = dbConSession.IndexOf(";", indexOf);
					if (endIndexOf == -1)
						endIndexOf = dbConSession.Length - 1;
					if (indexOf == 0)
						dbConSession = dbConSession.Substring(endIndexOf + 1);
					else
						dbConSession = dbConSession.Substring(0, indexOf) + dbConSession.Substring(endIndexOf + 1);
				}

				// The directory string gets the same Provider stripping, for the same reason.
				dbConDirectory = dbRouting.GetDirectoryConnection();
				indexOf = dbConDirectory.IndexOf("Provider");
				if (indexOf != -1)
				{
					int endIndexOf = dbConDirectory.IndexOf(";", indexOf);
					if (endIndexOf == -1)
						endIndexOf = dbConDirectory.Length - 1;
					if (indexOf == 0)
						dbConDirectory = dbConDirectory.Substring(endIndexOf + 1);
					else
						dbConDirectory = dbConDirectory.Substring(0, indexOf) + dbConDirectory.Substring(endIndexOf + 1);
				}

				dirRunCleanJobAt = DateTime.Now;
				// Zero is only a placeholder; the worker reads the real timeout from the directory
				// database on every timer tick.
				sessionTimeOut = 0;
				// Only the exact value "1" turns on the mail-store logon; a missing key, "true" or
				// " 1" leaves it off.
				cacheMailSession = 0 == String.Compare(System.Configuration.ConfigurationSettings.AppSettings["CacheMailSession"], "1");

				// The cleaner location, type name and run time are passed to the worker, but the
				// worker constructor does not store them.
				workerReference = new ScheduledWorker( dbConSession, dbConDirectory, sessionTimeOut, "Scheduled Worker", "Cleans the Session Database", asmDirCleanerLocation, asmDirCleanerTypeName, dirRunCleanJobAt, cacheMailSession);

				workerReference.StartService();
			}
			catch (FileNotFoundException e)
			{
				LogError("Service not Configured - Missing File fwScheduler.exe.config: " + e.Message);
				// Rethrowing makes the Service Control Manager report that start failed instead of
				// running a service with no worker.
				throw e;
			}
			catch (Exception e)
			{
				LogError("Service Start Failed: " + e.Message);
				workerReference = null;
				throw e;
			}
			finally
			{
				dbRouting = null;
			}
		}

		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
			// If OnStart failed, workerReference is null, so this call requires a successful start
			// first.
			this.workerReference.StopService();
			GC.Collect();
		}

		/// <summary>
		/// Pause and continue only switch the timer; a mail-store logon thread that is already
		/// running keeps going.
		/// </summary>
		protected override void OnPause()
		{
			this.workerReference.PauseService();
		}
		protected override void OnContinue()
		{
			this.workerReference.ContinueService();
		}

		/// <summary>
		/// Log an Information Message to the Event Log
		/// </summary>
		private void LogInformation(string logMessage)
		{
			try
			{
				EventLog.WriteEntry(serviceDesc+ ": " + logMessage, EventLogEntryType.Information);
			}
			catch (Exception){}
		}

		/// <summary>
		/// Log an Warning Message to the Event Log
		/// </summary>
		private void LogWarning(string logMessage)
		{
			try
			{
				EventLog.WriteEntry(serviceDesc+ ": " + logMessage, EventLogEntryType.Warning);
			}
			catch (Exception){}
		}

		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Log an Error Message to the Event Log
		/// </summary>
		private void LogError(string logMessage)
		{
			try
			{
				EventLog.WriteEntry(serviceDesc+ ": " + logMessage, EventLogEntryType.Error);
			}
			catch (Exception){}
		}
	}
}
