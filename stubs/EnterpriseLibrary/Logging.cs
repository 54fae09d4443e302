// Stand-in for Microsoft.Practices.EnterpriseLibrary.Logging: each entry is appended to CFDStamp.log
// in the current directory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public LogEntry() { }

        /// <summary>
        /// Here properties is dropped, unlike Enterprise Library's LogEntry, which keeps it as
        /// ExtendedProperties.
        /// </summary>
        public LogEntry(object message, string category, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties)
        {
            Message = message == null ? null : message.ToString();
            Categories.Add(category);
            Priority = priority;
            EventId = eventId;
            Severity = severity;
            Title = title;
        }

        public string Message { get; set; }
        public ICollection<string> Categories { get; set; } = new List<string>();
        public int Priority { get; set; }
        public int EventId { get; set; }
        public TraceEventType Severity { get; set; }
        public string Title { get; set; }
    }

    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Write(object message)
        {
            Write(new LogEntry(message, "General", -1, 0, TraceEventType.Information, "", null));
        }

        public static void Write(LogEntry entry)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}: {4}", DateTime.Now, entry.Severity,
                string.Join(",", entry.Categories), entry.Title, entry.Message);
            lock (_lock)
                File.AppendAllText("CFDStamp.log", line + Environment.NewLine);
        }
    }
}

