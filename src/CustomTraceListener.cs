using Torritix.Client.Framework.Common;
using System;
using System.Diagnostics;
using System.Globalization;

#pragma warning disable IDE1006 // Naming Styles

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Sends System.Diagnostics trace output to an ILog. With a null logger every write is dropped,
    /// since each override goes through Logger?.
    /// </summary>
    public class CustomTraceListener : TextWriterTraceListener
    {
        public ILog Logger { get; private set; }

        public CustomTraceListener(ILog logger = null) : base()
        {
            Logger = logger;
        }

        /// <summary>
        /// When implemented in a derived class, writes the specified message to the listener you create in the derived class, dependent on the debug-level filter.
        /// </summary>
        /// <param name="message">String to be writen to the stream.</param>
        public override void Write(string message)
        {
            // Each partial write becomes its own DEBUG entry; nothing is buffered until a line
            // ends.
            Logger?.Write(LogMsgType.DEBUG, message);
        }

        /// <summary>
        /// Writes trace information, a <see cref="T:System.Diagnostics.TraceEventCache" />, and data object and event information to the listener specific output.
        /// </summary>
        /// <param name="eventCache">A <see cref="T:System.Diagnostics.TraceEventCache" /> object that contains the current process ID, thread ID, and stack trace information.</param>
        /// <param name="source">A name used to identify the output, typically the name of the application that generated the trace event.</param>
        /// <param name="eventType">One of the <see cref="T:System.Diagnostics.TraceEventType" /> values specifying the type of event that has caused the trace.</param>
        /// <param name="id">A numeric identifier for the event.</param>
        /// <param name="message">A message to write.</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // Entries read " source - id : message", with a leading space. eventCache is not used.
            string traceMessage = $" {source} - {id} : {message}";
            Logger?.Write(ConvertTraceEventType(eventType), traceMessage);
        }

        /// <summary>
        /// Writes trace information, a formatted array of objects and event information to the listener specific output.
        /// </summary>
        /// <param name="eventCache">A <see cref="T:System.Diagnostics.TraceEventCache" /> object that contains the current process ID, thread ID, and stack trace information.</param>
        /// <param name="source">A name used to identify the output, typically the name of the application that generated the trace event.</param>
        /// <param name="eventType">One of the <see cref="T:System.Diagnostics.TraceEventType" /> values specifying the type of event that has caused the trace.</param>
        /// <param name="id">A numeric identifier for the event.</param>
        /// <param name="format">A format string that contains zero or more format specifications that indicate how to format the corresponding objects in
        ///  <paramref name="args" />.</param>
        /// <param name="args">An object array containing zero or more objects to format.</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // The invariant culture keeps formatted numbers and dates the same on every machine.
            string traceMessage = $" {source} - {id} : {string.Format(CultureInfo.InvariantCulture, format, args)}";
            Logger?.Write(ConvertTraceEventType(eventType), traceMessage);
        }

        /// <summary>
        /// When overridden in a derived class, writes the specified message to the listener you create in the derived class, followed by a line terminator.
        /// </summary>
        /// <param name="message">A message to write.</param>
        public override void WriteLine(string message)
        {
            // Whole lines always go to Info, whatever the event type.
            Logger?.Info(message);
        }

        /// <summary>
        /// Writes trace information, a data object and event information to the listener specific output.
        /// </summary>
        /// <param name="eventCache">A <see cref="T:System.Diagnostics.TraceEventCache" /> object that contains the current process ID, thread ID, and stack trace information.</param>
        /// <param name="source">A name used to identify the output, typically the name of the application that generated the trace event.</param>
        /// <param name="eventType">One of the <see cref="T:System.Diagnostics.TraceEventType" /> values specifying the type of event that has caused the trace.</param>
        /// <param name="id">A numeric identifier for the event.</param>
        /// <param name="data">The trace data to emit.</param>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            string traceMessage = $" {source} - {id} : {data}";
            Logger?.Write(ConvertTraceEventType(eventType), traceMessage);
        }

        /// <summary>
        /// Writes trace information, an array of data objects and event information to the listener specific output.
        /// </summary>
        /// <param name="eventCache">A <see cref="T:System.Diagnostics.TraceEventCache" /> object that contains the current process ID, thread ID, and stack trace information.</param>
        /// <param name="source">A name used to identify the output, typically the name of the application that generated the trace event.</param>
        /// <param name="eventType">One of the <see cref="T:System.Diagnostics.TraceEventType" /> values specifying the type of event that has caused the trace.</param>
        /// <param name="id">A numeric identifier for the event.</param>
        /// <param name="data">An array of objects to emit as data.</param>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            // A null array leaves the text after the colon empty. Null elements become empty
            // strings in the join.
            string traceMessage = $" {source} - {id} : {(data != null ? string.Join(", ", data) : null)}";
            Logger?.Write(ConvertTraceEventType(eventType), traceMessage);
        }

        protected virtual LogMsgType ConvertTraceEventType(TraceEventType type)
        {
            // Information maps to DEBUG here. Start, Stop, Suspend, Resume and Transfer have no
            // case, so they fall to DEBUGX8X8.
            LogMsgType convertedType = LogMsgType.DEBUGX8X8;

            switch (type)
            {
                case TraceEventType.Error:
                    convertedType = LogMsgType.ERROR;
                    break;
                case TraceEventType.Information:
                    convertedType = LogMsgType.DEBUG;
                    break;
                case TraceEventType.Warning:
                    convertedType = LogMsgType.WARNING;
                    break;
                case TraceEventType.Critical:
                    convertedType = LogMsgType.CRITICAL;
                    break;
                case TraceEventType.Verbose:
                    convertedType = LogMsgType.VERBOSE;
                    break;
                default:
                    convertedType = LogMsgType.DEBUGX8X8;
                    break;
            }

            return convertedType;
        }
    }

    /// <summary>
    /// Attached by JsonRpcFactories to the RPC trace sources. It differs from the base only in the
    /// mapping below.
    /// </summary>
    public class JsonRpcCustomTraceListener : CustomTraceListener
    {
        public JsonRpcCustomTraceListener(ILog logger = null) : base(logger)
        {
        }

        /// <summary>
        /// Compared with the base, Warning becomes VERBOSE instead of WARNING, and Information
        /// becomes DEBUGX8X8 instead of DEBUG. Error and Critical are unchanged.
        /// </summary>
        protected override LogMsgType ConvertTraceEventType(TraceEventType type)
        {
            LogMsgType convertedType = LogMsgType.DEBUGX8X8;

            switch (type)
            {
                case TraceEventType.Error:
                    convertedType = LogMsgType.ERROR;
                    break;
                case TraceEventType.Warning:
                    convertedType = LogMsgType.VERBOSE;
                    break;
                case TraceEventType.Critical:
                    convertedType = LogMsgType.CRITICAL;
                    break;
                case TraceEventType.Verbose:
                    convertedType = LogMsgType.VERBOSE;
                    break;
                case TraceEventType.Information:
                default:
                    convertedType = LogMsgType.DEBUGX8X8;
                    break;
            }

            return convertedType;
        }
    }
}
