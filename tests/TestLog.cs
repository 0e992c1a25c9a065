/*
 * Records every ILog call as a level and message pair in call order, so a test can check
 * afterwards whether a line was logged.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    /// <summary>
    /// Keeps every entry written through ILog so a test can look for it.
    /// </summary>
    public class TestLog : ILog
    {
        /// <summary>
        /// A concurrent queue lets the code under test log from several threads while a test reads
        /// the entries.
        /// </summary>
        public ConcurrentQueue<(string Level, string Message)> Entries { get; } = new ConcurrentQueue<(string, string)>();

        /// <summary>
        /// The level must match exactly, but the message only needs to contain the text. For
        /// example, Error(new Exception("boom")) stores the exception's ToString, so Has("Error",
        /// "boom") is true.
        /// </summary>
        public bool Has(string level, string text) => Entries.Any(e => e.Level == level && e.Message.Contains(text));

        private void Add(string level, string message) => Entries.Enqueue((level, message));

        public void Info(string message) => Add("Info", message);
        public void Trace(string message) => Add("Trace", message);
        public void Trace(Exception exception) => Add("Trace", exception.ToString());
        /// <summary>
        /// Overloads that take an exception and a message store the message, a space, then the
        /// exception text, whatever the argument order.
        /// </summary>
        public void Trace(Exception exception, string message) => Add("Trace", message + " " + exception);
        public void Verbose(string message) => Add("Verbose", message);
        public void Debug(string message) => Add("Debug", message);
        public void Debug(Exception exception, string message) => Add("Debug", message + " " + exception);
        public void Warning(string message) => Add("Warning", message);
        public void Warning(Exception exception, string message) => Add("Warning", message + " " + exception);
        public void Error(string message) => Add("Error", message);
        public void Error(Exception exception) => Add("Error", exception.ToString());
        public void Error(Exception exception, string message) => Add("Error", message + " " + exception);
        public void Error(string message, Exception exception) => Add("Error", message + " " + exception);
        /// <summary>
        /// The level is the enum member's name, so Has finds it only by that exact spelling.
        /// </summary>
        public void Write(LogMsgType type, string message) => Add(type.ToString(), message);
    }
}
