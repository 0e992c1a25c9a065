// Stand-in for the unifying agent: the server sub-agents register with over the elevated and
// unelevated RPM pipes. It keeps the plugins they publish, answers queries about them, and tells
// every sub-agent ready for events when a plugin is published or lost.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft;
using StreamJsonRpc;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Security;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifyingAgent
{
    public sealed class UnifyingAgentServer : IDisposable
    {
        private readonly PipeServer[] _PipeServers;
        private readonly ILog _Log;
        private readonly object _Lock = new object();
        private readonly List<SubAgentSession> _Sessions = new List<SubAgentSession>();
        private readonly Dictionary<Guid, (SubAgentSession Owner, PublishedPluginInfo Info)> _Plugins =
            new Dictionary<Guid, (SubAgentSession, PublishedPluginInfo)>();

        public UnifyingAgentServer(string elevatedPipeName, string unelevatedPipeName, ILog log)
        {
            Requires.NotNull(log, nameof(log));
            _Log = log;
            _PipeServers = new[] { CreatePipeServer(elevatedPipeName), CreatePipeServer(unelevatedPipeName) };
        }

        /// <summary>
        /// The connected sub-agents, registered or not.
        /// </summary>
        public IReadOnlyList<SubAgentSession> Sessions
        {
            get
            {
                lock (_Lock)
                {
                    return _Sessions.ToList();
                }
            }
        }

        public void Start()
        {
            foreach (var pipeServer in _PipeServers)
            {
                pipeServer.Start();
            }
        }

        /// <summary>
        /// Stops listening and closes every sub-agent's connection, which drops their plugins.
        /// </summary>
        public void Stop()
        {
            foreach (var pipeServer in _PipeServers)
            {
                pipeServer.Stop();
            }
            Sessions.ToList().ForEach(s => s.Rpc.Dispose());
        }

        public void Dispose()
        {
            Stop();
            foreach (var pipeServer in _PipeServers)
            {
                pipeServer.Dispose();
            }
        }

        internal void Publish(SubAgentSession owner, PublishedPluginInfo info)
        {
            Requires.Argument(info.IsValid(_Log), nameof(info), "The plugin info is not valid.");
            info.PublishingAgentInformation ??= owner.AgentDeets;
            List<SubAgentSession> ready;
            lock (_Lock)
            {
                if (_Plugins.TryGetValue(info.PluginId, out var published))
                {
                    throw new PluginAlreadyPublishedException(info.PluginId,
                        $"Plugin {info.PluginId:B} is already published by \"{published.Info.PublishingAgentInformation?.Name}\".");
                }
                _Plugins.Add(info.PluginId, (owner, info));
                ready = _Sessions.Where(s => s.ReadyForEvents).ToList();
            }
            _Log.Info($"{owner.AgentDeets.Name} published plugin {info.PluginId:B}.");
            ready.ForEach(s => s.RaisePluginPublished(info));
        }

        public PublishedPluginInfo Find(Guid pluginId)
        {
            lock (_Lock)
            {
                return _Plugins.TryGetValue(pluginId, out var published) ? published.Info : null;
            }
        }

        internal List<PublishedPluginInfo> FindByType(string interfaceType)
        {
            lock (_Lock)
            {
                return _Plugins.Values.Select(p => p.Info).Where(i => i.HasInterface(interfaceType)).ToList();
            }
        }

        private PipeServer CreatePipeServer(string pipeName)
        {
            var settings = new PipeSecuritySettings(new PeAuthenticodeVerifier(), null,
                NamedPipeTransportSecurity.ElevatedClientElevatedServer, new ProcessContext(true, true));
            var pipeServer = new PipeServer(pipeName, settings, new TraceSource(nameof(UnifyingAgentServer), SourceLevels.Warning), -1);
            pipeServer.NewConnectionEvent += (sender, connection) => OnNewConnection(pipeName, connection);
            return pipeServer;
        }

        private void OnNewConnection(string pipeName, ConnectionInfo connection)
        {
            var rpc = JsonRpcFactories.CreateManagementRpc(connection.Stream.FullDuplexStream, _Log);
            var session = new SubAgentSession(this, rpc, pipeName);
            // One target per connection, so each call knows which sub-agent makes it.
            rpc.AddLocalRpcTarget(typeof(IRemoteManagement), session, new JsonRpcTargetOptions
            {
                MethodNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
                EventNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
            });
            rpc.Disconnected += (sender, args) => OnDisconnected(session);
            lock (_Lock)
            {
                _Sessions.Add(session);
            }
            rpc.StartListening();
        }

        private void OnDisconnected(SubAgentSession session)
        {
            List<PublishedPluginInfo> lost;
            List<SubAgentSession> ready;
            lock (_Lock)
            {
                _Sessions.Remove(session);
                lost = _Plugins.Values.Where(p => p.Owner == session).Select(p => p.Info).ToList();
                lost.ForEach(i => _Plugins.Remove(i.PluginId));
                ready = _Sessions.Where(s => s.ReadyForEvents).ToList();
            }
            _Log.Info($"{session.AgentDeets?.Name ?? "An unregistered sub-agent"} disconnected; {lost.Count} plugins lost.");
            foreach (var info in lost)
            {
                ready.ForEach(s => s.RaisePluginLost(info));
            }
        }
    }
}
