/*
 * Logger used by the console run. It writes each start, error and completion message both to
 * standard output and to the System.Diagnostics trace listeners.
 */
using System;
using System.Diagnostics;

namespace ValviFen
{
    internal class TraceLogging : ILogging
    {
        public void LogStart()
        {
            Console.WriteLine("Infiniti scheduler starting");
            Trace.TraceInformation("Infiniti scheduler starting");
        }

        public void LogError(string description)
        {
            Console.WriteLine(description);
            Trace.TraceError(description);
        }

        public void LogCompleted()
        {
            Console.WriteLine("Infiniti scheduler completed");
            Trace.TraceInformation("Infiniti scheduler completed");
        }
    }
}
