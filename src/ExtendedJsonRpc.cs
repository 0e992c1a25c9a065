/*
 * Builds StreamJsonRpc connections that frame JSON messages with headers over one duplex stream.
 * ExtendedJsonRpc changes only error handling, so a remote error that carries a deserialized
 * exception surfaces as that exception. Both factories run the same steps: build the formatter and
 * handler, create the RPC object with serializable exceptions, take a trace level from
 * SettingsHelper, and put JsonRpcCustomTraceListener in place of the default listener. They differ
 * in that management messages carry no type names, while peer messages embed object type names
 * that TypeNameOnlySerializationBinder resolves. Neither factory starts listening, so the caller
 * does that after adding targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Principal;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Torritix.Client.Framework.Common;
using StreamJsonRpc;
using System.Diagnostics;
using Torritix.UnifiedAgent.Common;
using Newtonsoft.Json.Serialization;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using StreamJsonRpc.Protocol;
using Newtonsoft.Json;
using Microsoft;
using Microsoft.VisualStudio.Threading;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// A wrapper around the JsonRpc class to inject specialized error handling routines
    /// </summary>
    public class ExtendedJsonRpc : JsonRpc
    {
        public ExtendedJsonRpc(Stream stream) : base(stream) { }
        public ExtendedJsonRpc(IJsonRpcMessageHandler messageHandler) : base(messageHandler) { }
        public ExtendedJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler, target) { }
        public ExtendedJsonRpc(Stream sendingStream, Stream receivingStream, object target = null) : base(sendingStream, receivingStream, target) { }

        /// <summary>
        /// With ExceptionStrategy set to ISerializable, the base can attach the deserialized remote
        /// exception as InnerException. That inner exception is thrown instead of returning the
        /// wrapper, so callers catch the remote type directly; only errors without one return the
        /// RemoteRpcException.
        /// </summary>
        protected override RemoteRpcException CreateExceptionFromRpcError(JsonRpcRequest request, JsonRpcError response)
        {
            Requires.NotNull(request, nameof(request));
            Requires.NotNull(response, nameof(response));
            Microsoft.Assumes.NotNull(request.Method);

            var exception = base.CreateExceptionFromRpcError(request, response);
            if (exception != null)
            {
                if (exception.InnerException != null)
                {
                    throw exception.InnerException;
                }
            }

            return exception;
        }
    }

    /// <summary>
    /// A class containing functions and methods to instantiate JsonRpc objects 
    /// for a specific use.
    /// </summary>
    public static class JsonRpcFactories
    {

        /// <summary>
        /// Creates a new MgmtRpc instance.
        /// </summary>
        /// <param name="stream">The stream connecting the RPC objects</param>
        /// <param name="logger">The logger to use for remote communication.</param>
        /// <returns>A new ManagementRpc instance.</returns>
        public static ExtendedJsonRpc CreateManagementRpc(Stream stream, ILog logger)
        {
            Requires.NotNull(stream, nameof(stream));
            Requires.NotNull(logger, nameof(logger));
            // No byte order mark, so each encoded body starts directly with JSON.
            var headerDelimWithJsonFormatter = new JsonMessageFormatter(new UTF8Encoding(false));
            // Management messages carry no $type metadata, so no binder is set here.
            headerDelimWithJsonFormatter.JsonSerializer.TypeNameHandling = TypeNameHandling.None;
            // Enums are written and read as names rather than numbers.
            headerDelimWithJsonFormatter.JsonSerializer.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
            headerDelimWithJsonFormatter.JsonSerializer.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;

            // Created before the try so the catch can dispose it if building the RPC object fails.
            var headerDelimWithJsonHandler = new HeaderDelimitedMessageHandler(stream, headerDelimWithJsonFormatter);
            try
            {
                // AllowModificationWhileListening lets targets and methods be added after
                // listening has started.
                var rpc = new ExtendedJsonRpc(headerDelimWithJsonHandler)
                {
                    ExceptionStrategy = ExceptionProcessing.ISerializable,
                    AllowModificationWhileListening = true
                };

                // The first access to SettingsHelper reads appSettings.json; any mode other than
                // Debug leaves Warning as the lowest traced level.
                var logMode = SettingsHelper.Instance.LogMode;
                logger?.Info($"appSettings.json configuration logMode is set to : {logMode}");
                if (logMode == LogMode.Debug)
                {
                    rpc.TraceSource = new TraceSource("MgmtRpc", System.Diagnostics.SourceLevels.All);
                }
                else
                {
                    rpc.TraceSource = new TraceSource("MgmtRpc", System.Diagnostics.SourceLevels.Warning);
                }

                // Drops the standard listener registered as "Default", so traces reach only the
                // logger.
                rpc.TraceSource.Listeners.Remove("Default");
                // This listener logs Information as DEBUGX8X8 and Warning as VERBOSE.
                rpc.TraceSource.Listeners.Add(new JsonRpcCustomTraceListener(logger));

                return rpc;
            }
            catch (Exception)
            {
                // Disposal starts without waiting, so the original exception can be rethrown with
                // its stack intact.
                headerDelimWithJsonHandler.DisposeAsync().Forget();
                throw;
            }
        }

        /// <summary>
        /// Creates a new PeerRpc object.
        /// </summary>
        /// <param name="stream">The stream connecting the RPC objects.</param>
        /// <param name="logger">A logger for remote communication.</param>
        /// <returns>A new PeerRpc object.</returns>
        public static ExtendedJsonRpc CreatePeerRpc(Stream stream, ILog logger)
        {
            Requires.NotNull(stream, nameof(stream));
            Requires.NotNull(logger, nameof(logger));
            var headerDelimWithJsonFormatter = new JsonMessageFormatter(new UTF8Encoding(false));
            // Unlike the management formatter, objects here carry $type names, which the binder on
            // the next line turns back into types when reading.
            headerDelimWithJsonFormatter.JsonSerializer.TypeNameHandling = TypeNameHandling.Objects;
            headerDelimWithJsonFormatter.JsonSerializer.SerializationBinder = new TypeNameOnlySerializationBinder(logger);
            headerDelimWithJsonFormatter.JsonSerializer.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
            headerDelimWithJsonFormatter.JsonSerializer.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;

            var headerDelimWithJsonHandler = new HeaderDelimitedMessageHandler(stream, headerDelimWithJsonFormatter);
            try
            {
                var rpc = new ExtendedJsonRpc(headerDelimWithJsonHandler)
                {
                    ExceptionStrategy = ExceptionProcessing.ISerializable,
                    AllowModificationWhileListening = true
                };

                var logMode = SettingsHelper.Instance.LogMode;
                logger?.Info($"appSettings.json configuration logMode is set to : {logMode}");
                if (logMode == LogMode.Debug)
                {
                    rpc.TraceSource = new TraceSource("PeerRpc", System.Diagnostics.SourceLevels.All);
                }
                else
                {
                    rpc.TraceSource = new TraceSource("PeerRpc", System.Diagnostics.SourceLevels.Warning);
                }

                rpc.TraceSource.Listeners.Remove("Default");
                rpc.TraceSource.Listeners.Add(new JsonRpcCustomTraceListener(logger));

                return rpc;
            }
            catch (Exception)
            {
                headerDelimWithJsonHandler.DisposeAsync().Forget();
                throw;
            }
        }
    }
}
