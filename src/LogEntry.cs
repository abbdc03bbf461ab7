namespace DordeVio
{
    /// <summary>
    /// LogEntry
    /// </summary>
    public class LogEntry
    {
        public LogEntry(LogLevel logLevel, string logMessage, string logModule)
        {
            LogEntryDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            LogLevel = logLevel;
            LogMessage = logMessage;
            LogModule = logModule;
        }

        /// <summary>
        /// Gets the log entry date.
        /// </summary>
        /// <value>
        /// The log entry date.
        /// </value>
        public string LogEntryDate { get; private set; }

        /// <summary>
        /// Gets the level of the log.
        /// </summary>
        /// <value>
        /// The level of the log.
        /// </value>
        public LogLevel LogLevel { get; private set; }

        /// <summary>
        /// Gets the log message.
        /// </summary>
        /// <value>
        /// The log message.
        /// </value>
        public string LogMessage { get; private set; }

        /// <summary>
        /// Gets the log module.
        /// </summary>
        /// <value>
        /// The log module.
        /// </value>
        public string LogModule { get; private set; }
    }
}
