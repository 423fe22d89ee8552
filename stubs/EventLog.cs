// STAND-IN: the Windows event log does not exist on this machine. This EventLog replaces
// System.Diagnostics.EventLog for GGinisWindowsEventLog: each entry (time, source, type, text) is
// appended to the file named by the environment variable ADT_EVENTLOG_FILE, else to eventlog.txt
// in the temp folder.
using System;
using System.IO;

namespace System.Diagnostics
{
    public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4 }

    public static class EventLog
    {
        private static readonly object _lock = new object();

        public static void WriteEntry(string a_source, string a_message, EventLogEntryType a_type)
        {
            string l_file = Environment.GetEnvironmentVariable("ADT_EVENTLOG_FILE");
            if (string.IsNullOrEmpty(l_file))
            {
                l_file = Path.Combine(Path.GetTempPath(), "eventlog.txt");
            }
            lock (_lock)
            {
                File.AppendAllText(l_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{a_source}\t{a_type}\t{a_message}{Environment.NewLine}");
            }
        }
    }
}
