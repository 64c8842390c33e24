using System.Runtime.InteropServices;
namespace Framework.Eventlog
{
    /// <summary>
    /// main interface for the event log classes. 
    /// </summary>
    [GuidAttribute("9D63AC9D-1EED-43da-92A2-AB241EC994B4")]
    public interface IEventLog
    {
        /// <summary>
        /// Implementations write logMessage under eventLogSource with a severity taken from
        /// logType.
        /// </summary>
        void LogEvent(string logMessage, EventLogType logType,
                                        string eventLogSource);
    }
}
