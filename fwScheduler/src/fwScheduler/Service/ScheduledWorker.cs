using System;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using fwCacheHelperCom;
using fwDBRoutingNET;

namespace fwScheduler.Service
{
	/// <summary>
	/// Cache Cleaner - Cleans the Cache on two criteria:
	/// 1) Removing those cache keys not in the SessionData table
	/// 2) Removing sessions with creation dates old then the SessionTimeout
	/// </summary>
	/// 
	internal class ScheduledWorker
	{
		/// <summary>
		/// Database Constants
		/// </summary>
		const string DB_PROC_CLEAN				= "dbo.fwupCleanCache";
		const string DB_PARAM_IDLE				= "@idleTime";
		const string DB_FIELD_VALUE				= "Value";
		const string DB_FIELD_NAME				= "VariableName";
		const string DB_FIELD_TID				= "TicketID";
		const string DB_PROC_GET_SYSTEM_SETTING	= "dbo.fwupDirectorySystemSettingGet";
		const string DB_PARAM_SYSTEM_SETTING_ID	= "@SystemSettingID";
		const string DB_SYSTEM_SETTING_VALUE	= "SettingValue";

		/// <summary>
		/// System setting 76 holds the session timeout; column 4 of the returned row holds its
		/// value as a string.
		/// </summary>
		const int DB_SYSTEM_SETTING_ID_SESSION_TIMEOUT = 76;
		const int DB_SYSTEM_SETTING_VALUE_POS = 4;

		const string SES_VAR_CACHEID		= "g_store:cacheid";
		const string SES_VAR_REMOTECON		= "store:remoteconnector";
		const string SES_VAR_USERID			= "g_user:hostuserid";

		/// <summary>
		/// SLEEPTIME is the retry delay in the logon thread; SLEEPJOINTIME is how long StopService
		/// waits for that thread to end.
		/// </summary>
		const int SLEEPTIME						= 2000;
		const int SLEEPJOINTIME					= 3000;
		const int INTERVAL_MINUTES				= 1;

		private bool						workerRunning;
		private Thread						workerThread;
		private string						dbConSession;
		private string						dbConDirectory;
		private int							sessionTimeout;
		private string						serviceDesc;
		private string						workerDesc;
		private EventLog					eventLog;
		private fwCacheHelperCom.CacheHelperClass  cacheHelper = null;
		private bool						cacheMailSession = false;

		private System.Timers.Timer timer = null;
		private bool								eventLogCreated = false;
		private string								eventLogName	= "Application";
		private string								eventLogSource	=  fwScheduler.Service.ServiceControl.ServiceControlName;

		public ScheduledWorker( string dbConSession, string dbConDirectory, int sessionTimeout, string serviceDesc, string workerDesc, string asmDirCleanerLocation,  string asmDirCleanerTypeName, DateTime dirRunCleanJobAt, bool cacheMailSession)
		{
			this.dbConSession = dbConSession;
			this.dbConDirectory = dbConDirectory;
			this.sessionTimeout = sessionTimeout;
			this.serviceDesc = serviceDesc;
			this.workerDesc = workerDesc;
			this.cacheMailSession = cacheMailSession;
		}

		/// <summary>
		/// This finalizer also runs the full StopService logoff if StopService was never called.
		/// StopService suppresses it afterwards, so the logoff runs at most once from there.
		/// </summary>
		~ScheduledWorker()
		{
			this.StopService();
		}

		/// <summary>
		/// Function to Start and Exchange Store Out of band and attach to it
		/// </summary>
		private void GetExServerName()
		{
			bool serverNameFound = false;
			StoreInfoClass storeInfo = null;

			try
			{
				// The loop retries every 2 s until a server name arrives or StopService clears
				// workerRunning. Both the COM object creation and an empty server name lead to
				// another try.
				while ( !serverNameFound && workerRunning )
				{
					if ( storeInfo == null )
					{
						try
						{
							storeInfo = new StoreInfoClass();
						}
						catch ( System.Runtime.InteropServices.COMException )
						{
						}
						Thread.Sleep(SLEEPTIME);
					}
					else
					{
						string servername = storeInfo.GetExServerName();
						if (servername != null && (servername.Length > 0))
						{
							serverNameFound = true;
							LogInformation("Exchange Store Added:" +servername);
							cacheHelper = new CacheHelperClass();
							// The logon is not retried; if it throws, the catch logs it and the
							// thread still ends.
							cacheHelper.Logon( ref servername );
						}
						else
						{
							Thread.Sleep(SLEEPTIME);
						}
					}
				}
			}
			catch (Exception e)
			{
				LogError("Failed to get Server Name: " + e.Message);
			}
			
			storeInfo = null;
			// Clearing workerRunning here lets StopService skip the Join once the thread has
			// finished.
			workerRunning = false;
		}

		/// <summary>
		/// The thread procedure for the timer event
		/// </summary>
		public void DoWork(object sender, System.Timers.ElapsedEventArgs e)
		{
			CacheCleanerClass		clean;
			IDictionaryEnumerator	enumerator;
			Hashtable				cachedSessionList;
			Hashtable				sessionElementList = null;
			int						sessionCacheid  = 0;
			string					sessionUserName = string.Empty;
			string					sessionRemoteCon= string.Empty;

			try
			{
				cachedSessionList = GetCachedSession();
				// GetCachedSession returns null when the database step fails, so this test throws
				// and the catch logs it. That run is then skipped.
				if (cachedSessionList.Count > 0)
				{
					clean = new CacheCleanerClass();
					enumerator = cachedSessionList.GetEnumerator();
					while (enumerator.MoveNext())
					{
						sessionElementList = (Hashtable)enumerator.Value;
						// Rows without a cache id are skipped. The keys were lowercased when read,
						// so the constants must be lowercase too.
						if (sessionElementList.ContainsKey(SES_VAR_CACHEID))
						{
							// A non-numeric cache id throws, which ends the whole run; the
							// sessions after it wait for the next tick.
							sessionCacheid = int.Parse(sessionElementList[SES_VAR_CACHEID].ToString());
							if (sessionElementList.ContainsKey(SES_VAR_USERID))
								sessionUserName = sessionElementList[SES_VAR_USERID].ToString();
							else
								sessionUserName = "";

							if (sessionElementList.ContainsKey(SES_VAR_REMOTECON))
								sessionRemoteCon = sessionElementList[SES_VAR_REMOTECON].ToString();
							else
								sessionRemoteCon = string.Empty;

							// The user name and remote connector fall back to empty strings for
							// each session, never to the previous session's values.
							clean.RemoveCachedConnection( sessionCacheid, sessionUserName, sessionRemoteCon );
						}
					}
				}
				GC.Collect();
			}
			catch (Exception ex)
			{
				LogError("DoWork - " + ex.Message);
			}
			finally
			{
				clean = null;
				cachedSessionList = null;
			}
		}


		/// <summary>
		/// Start the AutoScheduler Worker Thread
		///	Iinitialize and start the timer service
		/// </summary>
		internal void StartService()
		{
			try
			{
				//Create Event Log handler class 
				CreateLogClass();

				//Check if the exchange server is able to get the server name
				if (cacheMailSession)
				{
					//Start the thread to get the exchange server name
					workerRunning	= true;
					workerThread	= new Thread(new ThreadStart(GetExServerName));
					workerThread.Start();
				}
				
				//Initialize and start timer and cleaning function
				timer				= new System.Timers.Timer();
				// 1000 ms * 60 * 1 = 60000 ms, so the timer fires once a minute.
				timer.Interval		= 1000*60*INTERVAL_MINUTES ;// Do things every x msecs;

				timer.AutoReset		= true;
				timer.Enabled		= true;
				timer.Elapsed		+= new ElapsedEventHandler(this.DoWork);
				timer.Start();
			}
			catch(Exception e)
			{
			}
		}

		/// <summary>
		/// Stop the AutoScheduler Worker Thread
		///	Destroys the timer service
		/// </summary>
		internal void StopService()
		{
			//Stop the timer service
			if (timer != null)
			{
				timer.Stop();
				timer.Dispose();
			}

			//Stop and terminate the Server Name resolver.
			if (workerRunning)
			{
				workerRunning = false;
				try
				{
					if (!workerThread.Join(SLEEPJOINTIME))
					{
						this.LogError("Unable to Terminate Worker Thread Normally");
					}
				}
				catch (Exception e)
				{
					this.LogError("Unable to Terminate Thread(s) Normally: "+e.Message);
				}
			}

			if (cacheHelper != null)
			{
				try
				{
					cacheHelper.Logoff();
				}
				catch (Exception e)
				{
				}
			}

			//Close the event log, removing the source if this worker created it
			DeleteLogClass();

			// Suppressing the finalizer stops it from running StopService a second time.
			GC.SuppressFinalize( this );
		}

		internal void PauseService()
		{
			if ( timer != null )
				timer.Enabled = false;
		}
		internal void ContinueService()
		{
			if ( timer != null )
				timer.Enabled = true;
		}


		/// <summary>
		/// Function that reads the data from the database, by scanning the session data
		/// for session ids that are no longer refferenced in te session table. This 
		/// function also delete rows in the session data table that are older then the session
		/// timeout
		/// </summary>
		/// <returns> Hashtable of cached sessions to processed, each of hashtable's element has</returns>
		private Hashtable GetCachedSession()
		{
			SqlConnection		cacheConnection		= null;
			SqlCommand			cacheSqlCmd			= null;
			SqlDataReader		cacheDataReader		= null;
			Hashtable			cachedSessionList	= null;
			Hashtable			sessionElementList	= null;
			string				currentTicketId		= "";

			try
			{
				cacheConnection	= new SqlConnection(dbConDirectory);
				cacheSqlCmd		= new SqlCommand(DB_PROC_GET_SYSTEM_SETTING, cacheConnection);
				cacheSqlCmd.CommandType = CommandType.StoredProcedure;
				cacheSqlCmd.Parameters.Add( DB_PARAM_SYSTEM_SETTING_ID, SqlDbType.SmallInt );
				cacheSqlCmd.Parameters[0].Value = DB_SYSTEM_SETTING_ID_SESSION_TIMEOUT;

				cacheConnection.Open();

				cacheDataReader	= cacheSqlCmd.ExecuteReader();
				cacheDataReader.Read();
				// The setting is read again on every run, so a timeout change takes effect within
				// a minute. The value is sent as SmallInt, so it must fit in -32768..32767.
				sessionTimeout = int.Parse((string)cacheDataReader.GetValue(DB_SYSTEM_SETTING_VALUE_POS));

				cacheDataReader.Close();
				cacheSqlCmd.Dispose();
				cacheConnection.Close();

				cacheConnection	= new SqlConnection(dbConSession);
				cacheSqlCmd		= new SqlCommand(DB_PROC_CLEAN, cacheConnection);
				cacheSqlCmd.CommandType = CommandType.StoredProcedure;
				cacheSqlCmd.Parameters.Add( DB_PARAM_IDLE, SqlDbType.SmallInt );
				cacheSqlCmd.Parameters[0].Value = sessionTimeout;

				cacheConnection.Open();

				cacheDataReader	= cacheSqlCmd.ExecuteReader();

				// Process the remaining cached sessions
				cachedSessionList = new Hashtable();
				while (cacheDataReader.Read())
				{
					// Rows are grouped by ticket id, ignoring case, and this grouping assumes the
					// procedure returns each ticket's rows together. If a ticket shows up again
					// later, Add throws on the duplicate key.
					if (String.Compare(currentTicketId, cacheDataReader[ DB_FIELD_TID ].ToString(), true) != 0)
					{
						currentTicketId = cacheDataReader[ DB_FIELD_TID ].ToString();
						sessionElementList = new Hashtable();
						cachedSessionList.Add(currentTicketId, sessionElementList);
					}
					// The same variable name appearing twice within one ticket throws on Add, and
					// the catch ends the read early.
					sessionElementList.Add(cacheDataReader[ DB_FIELD_NAME ].ToString().ToLower(), cacheDataReader[ DB_FIELD_VALUE ].ToString()); 
				}
			}
			catch (Exception e)
			{
				this.LogError(e.Message);
			}
			finally
			{
				if (cacheDataReader != null)
				{
					if (!cacheDataReader.IsClosed )
						cacheDataReader.Close();
				}
				// If the first SqlConnection or SqlCommand constructor throws, these objects are
				// still null here, and this finally throws.
				cacheSqlCmd.Dispose();
				if (cacheConnection.State == ConnectionState.Open)
					cacheConnection.Close();
			}
			return cachedSessionList;
		}

		/// <summary>
		/// Create the event log trace to log the error information
		/// </summary>
		private void CreateLogClass()
		{
			try
			{
				if (!EventLog.SourceExists(eventLogSource))
				{
					// The flag records that this instance created the source, so DeleteLogClass
					// only removes a source it created itself.
					eventLogCreated = true;
					EventLog.CreateEventSource(eventLogSource, eventLogName);
				}
				eventLog = new EventLog();
				eventLog.Source = this.eventLogSource;
			}
			catch (Exception e)
			{
				eventLog = null;
			}
		}

		/// <summary>
		/// Close and release the event log resources
		/// </summary>
		private void DeleteLogClass()
		{
			try
			{
				eventLog.Close();
				if (eventLogCreated)
					EventLog.DeleteEventSource(eventLogSource);
			}
			catch (Exception e){}
		}

		/// <summary>
		/// Log an information message to the event log
		/// </summary>
		internal void LogInformation(string logMessage)
		{
			try
			{
				// The logging methods do nothing while the event log is null, for example when
				// CreateLogClass failed, and they never throw.
				if (this.eventLog != null)
				{
					eventLog.WriteEntry(serviceDesc + ": " + workerDesc + ": " + logMessage, EventLogEntryType.Information);
				}
			}
			catch (Exception){}
		}

		/// <summary>
		/// Log an warning message to the event log
		/// </summary>
		internal void LogWarning(string logMessage)
		{
			try
			{
				if (this.eventLog != null)
				{
					eventLog.WriteEntry(serviceDesc + ": " + workerDesc + ": " + logMessage, EventLogEntryType.Warning);
				}
			}
			catch (Exception){}
		}

		/// <summary>
		/// Log an Error Message to the Event Log
		/// </summary>
		internal void LogError(string logMessage)
		{
			try
			{
				if (this.eventLog != null)
				{
					eventLog.WriteEntry(serviceDesc + ": " + workerDesc + ": " + logMessage, EventLogEntryType.Error);
				}
			}
			catch (Exception){}
		}

		/// <summary>
		/// Log an Error Message to the Event Log
		/// </summary>
		internal void LogError(string logMessage, string description)
		{
			try
			{
				if (this.eventLog != null)
				{
					eventLog.WriteEntry(serviceDesc + ": " + description + ": " + logMessage, EventLogEntryType.Error);
				}
			}
			catch (Exception){}
		}
	}
}
