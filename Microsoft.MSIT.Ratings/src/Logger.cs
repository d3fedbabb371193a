/*
 * Sends log messages to one or more pluggable ILog targets. ULSLog formats each entry into a
 * single string for PortalLog, and AppEventLog writes it to the Windows event log under the given
 * source. Logger keeps a list of targets and hands every message to each of them in the order they
 * were added, always with the source "SPP Ratings".
 */
namespace Microsoft.MSIT.Ratings
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Security.Principal;
    using static Microsoft.MSIT.Ratings.Utility;
    using Microsoft.Office.Server.Diagnostics;

    /// <summary>
    /// Pluggable loger for SPP Ratings engine
    /// </summary>
    public class ULSLog : ILog
    {
        /// <summary>
        /// Log with ULS
        /// </summary>
        /// <param name="source">Indicates origination of log entry/</param>
        /// <param name="entryType">Indicates type of log entry/</param>
        /// <param name="msg">The message.</param>
        public void Log(string source, EventLogEntryType entryType, string msg)
        {
            // Source, entry type and message are joined into one formatted line, for example
            // "Source: SPP Ratings.  Error.  text.".
            PortalLog.LogString("Source: {0}.  {1}.  {2}", source, entryType, msg);
        }
    }

    /// <summary>
    /// Pluggable logger for Events
    /// </summary>
    public class AppEventLog : ILog
    {
        /// <summary>
        /// Log with App Logs
        /// </summary>
        /// <param name="source">Indicates origination of log entry/</param>
        /// <param name="entryType">Indicates type of log entry/</param>
        /// <param name="msg">The message.</param>
        public void Log(string source, EventLogEntryType entryType, string msg)
        {
            // The write runs between Utility.UseAppPoolIdentity and Utility.ReturnToOriginalUser,
            // and the finally block runs the second call even when writing fails.
            WindowsImpersonationContext cxt = null;
            try
            {
                Utility.UseAppPoolIdentity(ref cxt);
                using (EventLog eventLog = new EventLog())
                {
                    // Source must be set before WriteEntry; the entry is recorded under that
                    // source name.
                    eventLog.Source = source;
                    eventLog.WriteEntry(msg, entryType);
                }
            }
            finally
            {
                Utility.ReturnToOriginalUser(cxt);
            }
        }
    }

    /// <summary>
    /// Simple messaging class
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Remember log engines set by user.
        /// </summary>
        private List<ILog> logs = new List<ILog>();

        /// <summary>
        /// puts an ILog into the logs collection
        /// </summary>
        /// <param name="log">The log to add.</param>
        public void AddLog(ILog log)
        {
            logs.Add(log);
        }

        /// <summary>
        /// Passes a message on to all known log objects.
        /// </summary>
        /// <param name="eventType">Indicates type of log entry/</param>
        /// <param name="msg">The message.</param>
        public void Write(EventLogEntryType eventType, string msg)
        {
            // With no targets added, nothing is written. A target added twice receives each
            // message twice, and an exception from one target ends the loop before the later
            // targets are reached.
            foreach (ILog log in logs)
            {
                log.Log("SPP Ratings", eventType, msg);
            }
        }
    }
}
