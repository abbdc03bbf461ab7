using System;
using System.Collections.Generic;
using System.Web;

namespace DordeVio
{
    /// <summary>
    /// Defines the level of log event - Info, Warning or Error.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Log event level Info.
        /// </summary>
        Info = 1,
        /// <summary>
        /// Log event level Warning.
        /// </summary>
        Warning,
        /// <summary>
        /// Log event level Error.
        /// </summary>
        Error,
    }

    /// <summary>
    /// Interface for the logger.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Log an error.
        /// </summary>
        /// <param name="text">Error message.</param>
        /// <param name="data">Data to dump on message.</param>
        /// <param name="module">The name of the module raising the message.</param>
        void Error(string text, object data = null, string module = null);

        /// <summary>
        /// Creates a Log Entry with Error Level - will log the details plus the Exceptions Messages AND the Inner Exceptions messages
        /// </summary>
        /// <param name="text">Error message.</param>
        /// <param name="e">Exception to log.</param>
        /// <param name="data">Data to dump on message.</param>
        /// <param name="module">The name of the module raising the message.</param>
        void Error(string text, Exception e, object data = null, string module = null);

        /// <summary>
        /// returns log entries
        /// </summary>
        /// <param name="module">module name to filter the logs on</param>
        /// <returns>returns a list of type LogEntry which can be databound in a grid</returns>
        IEnumerable<LogEntry> GetLogEntries(string module = null);

        /// <summary>
        /// Log an information message. 
        /// </summary>
        /// <param name="text">Message.</param>
        /// <param name="data">Data to dump on message.</param>
        /// <param name="module">The name of the module raising the message.</param>
        void Info(string text, object data = null, string module = null);

        /// <summary>
        /// Log a warning.
        /// </summary>
        /// <param name="text">Warning message.</param>
        /// <param name="data">Data to dump on message.</param>
        /// <param name="module">The name of the module raising the message.</param>
        void Warn(string text, object data = null, string module = null);

        /// <summary>
        /// Log a warning out.
        /// </summary>
        /// <param name="text">Warning message.</param>
        /// <param name="e">Exception to log.</param>
        /// <param name="data">Data to dump on message.</param>
        /// <param name="module">The name of the module raising the message.</param>
        void Warn(string text, Exception e, object data = null, string module = null);

        /// <summary>
        /// Cleans the log.
        /// </summary>
        void CleanLog();
    }
}
