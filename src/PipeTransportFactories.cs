/*
 * Builds named-pipe RPC transports: a server and clients on the unifying agent's pipe, and a
 * server and client on per-agent peer pipes whose names come from AgentDeets. The constructor
 * checks and stores two pipe names with their security settings. The elevated settings are used by
 * every factory method except the unelevated branch of the client overload. Each transport gets
 * its own new TraceSource whose listener is built over the supplied logger.
 */
using System.Diagnostics;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public class PipeTransportFactories : ITransportFactories, IClientTransportFactory
    {
        private readonly string _UnifyingAgentPipeName;
        private readonly IPipeSecuritySettings _PipeSecuritySettings;
        private readonly string _UnelevatedPipeName;
        private readonly IPipeSecuritySettings _UnelevatedPipeSecuritySettings;
        private readonly bool _EnableRPCLogs;
        private readonly ILog _Logger;

        /// <summary>
        /// The elevated pipe and settings also serve the unifying-agent server and the peer pipes.
        /// </summary>
        public PipeTransportFactories(ILog logger, IPipeSecuritySettings elevatedPipeSettings, string elevatedPipeName,
            IPipeSecuritySettings unelevatedPipeSettings, string unelevatedPipeName, bool enableRPCLogs)
        {
            // Null or empty arguments throw here, so the factory methods use the fields without
            // further checks.
            Requires.NotNull(logger, nameof(logger));
            Requires.NotNull(elevatedPipeSettings, nameof(elevatedPipeSettings));
            Requires.NotNullOrEmpty(elevatedPipeName, nameof(elevatedPipeName));
            Requires.NotNull(unelevatedPipeSettings, nameof(unelevatedPipeSettings));
            Requires.NotNullOrEmpty(unelevatedPipeName, nameof(unelevatedPipeName));

            _Logger = logger; 
            _PipeSecuritySettings = elevatedPipeSettings;
            _UnifyingAgentPipeName = elevatedPipeName;
            _UnelevatedPipeSecuritySettings = unelevatedPipeSettings;
            _UnelevatedPipeName = unelevatedPipeName;
            _EnableRPCLogs = enableRPCLogs;
        }

        public IServerTransportStreamController CreateRPMMServerStreamProvider() =>
            new PipeServer(_UnifyingAgentPipeName, _PipeSecuritySettings, CreateTraceSource("RPMMServerStreamProvider"), -1);

        public IClientTransportStreamController CreateRPMClientStreamProvider() =>
            new PipeClient(_UnifyingAgentPipeName, _PipeSecuritySettings, CreateTraceSource("RPMClientStreamProvider"));

        /// <summary>
        /// A call with no arguments binds to the parameterless overload, and passing true also goes
        /// to it, so the unelevated pipe name and settings are used only when false is passed.
        /// </summary>
        public IClientTransportStreamController CreateRPMClientStreamProvider(bool elevatedSecurity = true) =>
            elevatedSecurity ? CreateRPMClientStreamProvider() :
            new PipeClient(_UnelevatedPipeName, _UnelevatedPipeSecuritySettings, CreateTraceSource("RPMClientStreamProvider"));

        public IServerTransportStreamController CreatePeerServerStreamProvider(AgentDeets ownerDeets)
        {
            // The server listens on the owner's own peer pipe name rather than a stored field, and
            // an empty name throws before any pipe is created.
            Requires.NotNullOrEmpty(ownerDeets.PeerPipeName, nameof(ownerDeets.PeerPipeName));
            return new PipeServer(ownerDeets.PeerPipeName, _PipeSecuritySettings, CreateTraceSource("PeerServerStreamProvider"), -1);
        }


        public IClientTransportStreamController CreatePeerClientStreamProvider(AgentDeets peerDeet,
            AgentDeets ownerDeets)
        {
            // Connects to the peer's pipe name with the same elevated security settings the peer
            // server uses.
            Requires.NotNullOrEmpty(peerDeet.PeerPipeName, nameof(peerDeet.PeerPipeName));
            return  new PipeClient(peerDeet.PeerPipeName, _PipeSecuritySettings, CreateTraceSource("PeerClientStreamProvider"));
        }

        /// <summary>
        /// With RPC logs enabled or in Debug log mode every level is traced. Otherwise only warnings and above are traced,
        /// so tracing stays quiet.
        /// </summary>
        private TraceSource CreateTraceSource(string traceSourceName)
        {
            TraceSource ts;
            if (_EnableRPCLogs || SettingsHelper.Instance.LogMode == LogMode.Debug)
            {
                ts = new TraceSource(traceSourceName, SourceLevels.All);
            }
            else
            {
                ts = new TraceSource(traceSourceName, SourceLevels.Warning);
            }
            // Remove the 'Default' listener to control listeners
            ts.Listeners.Remove("Default");
            // The added listener is built over the constructor's logger, so every transport
            // created by this factory traces to that logger.
            ts.Listeners.Add(new CustomTraceListener(_Logger));
            return ts;
        }
    }
}
