using System.Diagnostics;

namespace Microsoft.MSIT.Ratings
{
    /// <summary>
    /// ILog logs events and activities
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Logs the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="entryType">Type of the entry.</param>
        /// <param name="msg">The MSG.</param>
        void Log(string source, EventLogEntryType entryType, string msg);
    }
}
