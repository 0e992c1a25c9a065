// Stand-in for the agent framework's log: writes level, log id and message to the console.
using System;
using System.Globalization;

namespace Torritix.Client.Framework.Common
{
    public class Log : ILog
    {
        private readonly string _LogId;

        public Log(string logId)
        {
            _LogId = logId;
        }

        public void Info(string message) => WriteLine("INFO", message);

        public void Trace(string message) => WriteLine("TRACE", message);

        public void Trace(Exception exception) => WriteLine("TRACE", exception?.ToString());

        public void Trace(Exception exception, string message) => WriteLine("TRACE", Join(message, exception));

        public void Verbose(string message) => WriteLine("VERBOSE", message);

        public void Debug(string message) => WriteLine("DEBUG", message);

        public void Debug(Exception exception, string message) => WriteLine("DEBUG", Join(message, exception));

        public void Warning(string message) => WriteLine("WARNING", message);

        public void Warning(Exception exception, string message) => WriteLine("WARNING", Join(message, exception));

        public void Error(string message) => WriteLine("ERROR", message);

        public void Error(Exception exception) => WriteLine("ERROR", exception?.ToString());

        public void Error(Exception exception, string message) => WriteLine("ERROR", Join(message, exception));

        public void Error(string message, Exception exception) => WriteLine("ERROR", Join(message, exception));

        public void Write(LogMsgType type, string message) => WriteLine(type.ToString(), message);

        private static string Join(string message, Exception exception)
        {
            return exception == null ? message : message + " " + exception;
        }

        private void WriteLine(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{level}] {_LogId}: {message}");
        }
    }
}
