/*
 * Sends a message to the console when the process runs interactively, otherwise to the Windows
 * event log under a fixed source; any failure is printed to the console instead.
 */
using System;
using System.Diagnostics;

namespace Dorsatec.Agora.Exchange
{
    public class Log
    {
        public static void Add(string message)
        {
            try
            {
                if (Environment.UserInteractive)
                {
                    Console.WriteLine(message);
                    return;
                }

                var eventSourceName = "Agora Exchange Service";
                // The source is registered before its first write, with a log of the same name.
                if (!EventLog.SourceExists(eventSourceName))
                    EventLog.CreateEventSource(eventSourceName, eventSourceName);

                using (var eventLog = new EventLog())
                {
                    eventLog.Source = eventSourceName;
                    eventLog.WriteEntry(message);
                }
            }
            catch (Exception ex)
            {
                // Errors such as lacking rights to create the source are caught here and only
                // their message is printed.
                Console.WriteLine(ex.Message);
            }
        }
    }
}
