/*
 * Writes only errors to the Windows event log under a fixed source; start and completion calls do
 * nothing.
 */
using System.Diagnostics;

namespace ValviFen
{
    internal class WindowsEventLogging : ILogging
    {
        public void LogStart()
        {
        }

        public void LogError(string description)
        {
            // Every exception from creating or writing the entry is swallowed, so LogError never
            // throws to its caller.
            try
            {
                using (var log = new EventLog()
                {
                    Source = "ValviFen"
                })
                {
                    log.WriteEntry(description, EventLogEntryType.Error);
                }
            }
            catch
            { }
        }

        public void LogCompleted()
        {
        }
    }
}
