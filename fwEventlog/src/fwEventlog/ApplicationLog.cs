using System;
using System.Diagnostics;
using Framework.Eventlog;
namespace fwEventlog
{
    /// <summary>
    /// Class provides interface to the Application log.
    /// </summary>
    public class ApplicationLog : IEventLog
    {
        /// <summary>
        /// Sources that are not yet registered are created under this log. A source that already
        /// exists keeps the log it was registered with.
        /// </summary>
        private  string eventLogName = "Application";
        #region --LogEvent--
        /// <summary>
        /// Creates an event in the Application Log with the given message and
        /// type.  
        /// </summary>
        /// <param name="logMessage">Message to be Sent</param>
        /// <param name="logType">Type Of message</param>
        /// <param name="eventLogSource">Source of the event</param>
        public  void LogEvent(string logMessage, EventLogType logType,
                                            string eventLogSource)
        {
            EventLog eventLog = null;  //create object for EventLog
            // Any failure in the existence check, the registration or the write is passed on to
            // the caller. This includes missing rights to read or create the source.
            try
            {
                //check EventSource existance
                if (!EventLog.SourceExists(eventLogSource))
                    //creat the Event Resource & connect to the event Log
                    EventLog.CreateEventSource(eventLogSource, eventLogName);
                //create the Event log object
                eventLog = new EventLog();
                //set the Source of the Event
                eventLog.Source = eventLogSource;
                //check EventLog creation status
                if (eventLog != null)
                {
                    // Each EventLogType maps to the EventLogEntryType of the same name.
                    switch (logType)
                    {
                        //Information Only
                        case EventLogType.Information:
                            eventLog.WriteEntry(logMessage,
                            EventLogEntryType.Information);
                            break;
                        //Warning Only
                        case EventLogType.Warning:
                            eventLog.WriteEntry(logMessage,
                                                EventLogEntryType.Warning);
                            break;
                        //Erro Message
                        case EventLogType.Error:
                            eventLog.WriteEntry(logMessage,
                                                EventLogEntryType.Error);
                            break;
                        // The enum starts at 1, so 0 or any other cast value outside 1 to 3 lands
                        // here. These are written as Information.
                        default:
                            eventLog.WriteEntry(logMessage,
                                                EventLogEntryType.Information);
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //release the event log's handle
                if (eventLog != null)
                    eventLog.Close();
                eventLog = null;
            }
        }
        #endregion
        
    }
}
