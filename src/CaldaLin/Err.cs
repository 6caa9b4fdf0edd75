/*
 * Writes a message to the Windows Application event log under the CaldaLin source, creating that
 * source when it is missing and silently discarding any exception raised on the way.
 */
using System;
using System.Diagnostics;

namespace CaldaLin
{
    public static class Err
    {
        public const string Source = "CaldaLin";

        public static void WriteEventLogEntry(string message, EventLogEntryType type)
        {
            try
            {
                if (!EventLog.SourceExists(Source))
                {
                    EventLog.CreateEventSource(Source, "Application");
                }
                EventLog.WriteEntry(Source, message, type);
            }
            catch (Exception)
            {
            }
        }
    }
}
