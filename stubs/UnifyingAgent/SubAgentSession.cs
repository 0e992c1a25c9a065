// Stand-in for the unifying agent's side of one sub-agent connection: the IRemoteManagement
// target of that connection, so it knows which sub-agent calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using StreamJsonRpc;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifyingAgent
{
    public sealed class SubAgentSession : IRemoteManagement
    {
        private readonly UnifyingAgentServer _Server;
        private int _KeepAliveCount;

        internal SubAgentSession(UnifyingAgentServer server, JsonRpc rpc, string pipeName)
        {
            _Server = server;
            Rpc = rpc;
            PipeName = pipeName;
        }

        public event EventHandler<PublishedPluginInfo> PluginPublishedEvent;

        public event EventHandler<PublishedPluginInfo> PluginLostEvent;

        /// <summary>
        /// The pipe the sub-agent connected through.
        /// </summary>
        public string PipeName { get; }

        /// <summary>
        /// Null until the sub-agent registers.
        /// </summary>
        public AgentDeets AgentDeets { get; private set; }

        public bool ReadyForEvents { get; private set; }

        public int KeepAliveCount => Volatile.Read(ref _KeepAliveCount);

        internal JsonRpc Rpc { get; }

        public Task RegisterSubAgentAsync(AgentDeets info)
        {
            Requires.NotNull(info, nameof(info));
            Verify.Operation(AgentDeets == null, "The sub-agent is already registered.");
            AgentDeets = info;
            return Task.CompletedTask;
        }

        public Task RegisterPluginAsync(PublishedPluginInfo pluginInfo)
        {
            Requires.NotNull(pluginInfo, nameof(pluginInfo));
            VerifyRegistered();
            _Server.Publish(this, pluginInfo);
            return Task.CompletedTask;
        }

        public ValueTask<bool> IsPluginAvailableAsync(Guid pluginId)
        {
            VerifyRegistered();
            return new ValueTask<bool>(_Server.Find(pluginId) != null);
        }

        public ValueTask<bool> IsPluginAvailableByTypeAsync(string interfaceType)
        {
            VerifyRegistered();
            return new ValueTask<bool>(_Server.FindByType(interfaceType).Count > 0);
        }

        public ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId)
        {
            VerifyRegistered();
            return new ValueTask<PublishedPluginInfo>(_Server.Find(pluginId)
                ?? throw new PluginGuidNotFoundException($"No plugin {pluginId:B} is published."));
        }

        public ValueTask<List<PublishedPluginInfo>> GetPluginInfoByTypeAsync(string interfaceType)
        {
            VerifyRegistered();
            return new ValueTask<List<PublishedPluginInfo>>(_Server.FindByType(interfaceType));
        }

        public Task ReadyForEventsAsync()
        {
            VerifyRegistered();
            ReadyForEvents = true;
            return Task.CompletedTask;
        }

        public Task KeepAliveAsync()
        {
            VerifyRegistered();
            Interlocked.Increment(ref _KeepAliveCount);
            return Task.CompletedTask;
        }

        internal void RaisePluginPublished(PublishedPluginInfo info) => PluginPublishedEvent?.Invoke(this, info);

        internal void RaisePluginLost(PublishedPluginInfo info) => PluginLostEvent?.Invoke(this, info);

        private void VerifyRegistered() => Verify.Operation(AgentDeets != null, "The sub-agent has not registered.");
    }
}
