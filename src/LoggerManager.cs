using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DordeVio
{
    /// <summary>
    /// Holds the one logger of the application.
    /// </summary>
    public static class LoggerManager
    {
        public static ILogger Instance { get; } = new Logger();
    }

    /// <summary>
    /// Writes every entry as one line to the server's output and keeps it, so the entries can be
    /// read back until the log is cleaned.
    /// </summary>
    public class Logger : ILogger
    {
        private const string DefaultModule = "DordeVio";
        private readonly ConcurrentQueue<LogEntry> entries = new ConcurrentQueue<LogEntry>();

        public void Error(string text, object data = null, string module = null)
        {
            log(LogLevel.Error, text, null, data, module);
        }

        public void Error(string text, Exception e, object data = null, string module = null)
        {
            log(LogLevel.Error, text, e, data, module);
        }

        public IEnumerable<LogEntry> GetLogEntries(string module = null)
        {
            return entries.Where(e => module == null || e.LogModule == module).ToList();
        }

        public void Info(string text, object data = null, string module = null)
        {
            log(LogLevel.Info, text, null, data, module);
        }

        public void Warn(string text, object data = null, string module = null)
        {
            log(LogLevel.Warning, text, null, data, module);
        }

        public void Warn(string text, Exception e, object data = null, string module = null)
        {
            log(LogLevel.Warning, text, e, data, module);
        }

        public void CleanLog()
        {
            LogEntry entry;
            while (entries.TryDequeue(out entry))
            {
            }
        }

        private void log(LogLevel level, string text, Exception e, object data, string module)
        {
            var message = text;
            // The exception's message and every inner exception's message go into the line.
            for (var ex = e; ex != null; ex = ex.InnerException)
            {
                message += $" | {ex.GetType().Name}: {ex.Message}";
            }
            if (data != null)
            {
                message += $" | Data: {JsonConvert.SerializeObject(data)}";
            }

            var entry = new LogEntry(level, message, module ?? DefaultModule);
            entries.Enqueue(entry);
            Console.WriteLine($"{entry.LogEntryDate} [{entry.LogLevel}] {entry.LogModule}: {entry.LogMessage}");
        }
    }
}
