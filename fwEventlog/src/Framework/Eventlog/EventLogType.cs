using System;
using System.Runtime.InteropServices;
namespace Framework.Eventlog
{
    /// <summary>
    /// Enum defines log types
    /// </summary>
    [GuidAttribute("C7A73D7B-E58A-4b2b-834F-D9FF875D5C39")]
    public enum EventLogType
    {
        /// <summary>
        /// Information type
        /// </summary>
        Information = 1,
        /// <summary>
        /// Warning message
        /// </summary>
        Warning,
        /// <summary>
        /// Error Message
        /// </summary>
        Error
    }
}
