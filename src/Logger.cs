using System;
using System.Diagnostics;

namespace VAgent.Installer
{
    /// <summary>
    /// Writes the installer's messages to the console and to the event log
    /// </summary>
    public static class Logger
    {
        private const string EVENT_SOURCE = "Eltario Agent";

        /// <summary>
        /// Log a step
        /// </summary>
        /// <param name="i_Message">The message</param>
        public static void Trace(string i_Message)
        {
            Logger.write(i_Message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Log an error
        /// </summary>
        /// <param name="i_Message">The message</param>
        public static void Error(string i_Message)
        {
            Logger.write(i_Message, EventLogEntryType.Error);
        }

        /// <summary>
        /// Write a message to the console and to the event log
        /// </summary>
        /// <param name="i_Message">The message</param>
        /// <param name="i_Type">The event log entry type</param>
        private static void write(string i_Message, EventLogEntryType i_Type)
        {
            Console.WriteLine(i_Message);

            try
            {
                EventLog.WriteEntry(EVENT_SOURCE, i_Message, i_Type);
            }
            catch
            {
            }
        }
    }
}
