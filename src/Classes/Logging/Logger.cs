using System;
using System.Diagnostics;

namespace AdGroupMembersWebPart.Classes.Logging
{
    /// <summary>
    /// Writes the web part's exceptions to the trace log and to the Application event log.
    /// </summary>
    public static class Logger
    {
        private const string EventSource = "AdGroupMembersWebPart";

        /// <summary>
        /// Writes the exception to the trace listeners
        /// </summary>
        /// <param name="exception">Exception to log</param>
        public static void ToLog(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }

        /// <summary>
        /// Writes the exception to the Application event log
        /// </summary>
        /// <param name="exception">Exception to log</param>
        /// <param name="entryType">Name of an EventLogEntryType, such as "Error"</param>
        public static void ToLogEvent(Exception exception, string entryType)
        {
            EventLog.WriteEntry(EventSource, exception.ToString(), (EventLogEntryType)Enum.Parse(typeof(EventLogEntryType), entryType));
        }
    }
}
