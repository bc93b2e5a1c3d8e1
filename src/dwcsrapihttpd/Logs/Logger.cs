/*
 * Writes timestamped log lines; the exception overload reduces an exception to its type name and
 * message and hands that to the string overload, which does the file write.
 */
using System;
using System.IO;

namespace dwcsrapihttpd.Logs
{
    public class Log
    {
        public enum MessageType
        {
            Error,
            Informational
        }
    }

    // Appends one line per message to a log file in the working folder
    public class Logger
    {
        const string _logFile = "dwcsrapihttpd.log";

        public void RecordMessage(Exception ex, Log.MessageType type)
        {
            RecordMessage(ex.GetType().Name + ": " + ex.Message, type);
        }

        public void RecordMessage(string message, Log.MessageType type)
        {
            // The "s" format gives sortable local time without a zone offset, and the enum prints
            // by name, such as "Error".
            File.AppendAllText(_logFile, DateTime.Now.ToString("s") + " " + type + " " + message + Environment.NewLine);
        }
    }
}
