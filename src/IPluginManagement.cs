using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    ///     Definition of plugin management
    /// </summary>
    public interface IPluginManagement : IDisposableObservable
    {
        /// <summary>
        /// PluginPublisher reruns publishing when this event is raised. It also checks
        /// RpcSystemAvailable before publishing.
        /// </summary>
        event EventHandler RpcSystemAvailableEvent;
        event EventHandler RpcSystemUnavailableEvent;
        event EventHandler<PublishedPluginInfo> RemotePluginPublishedEvent;
        event EventHandler<PublishedPluginInfo> RemotePluginLostEvent;

        /// <summary>
        /// Read before every publish attempt. When false, publishing is skipped, not queued.
        /// </summary>
        bool RpcSystemAvailable { get; }

        /// <summary>
        ///     Most common and likely to be used in DSP check plugin available
        /// </summary>
        /// <param name="pluginId"></param>
        /// <returns></returns>
        ValueTask<bool> IsPluginAvailableAsync(Guid pluginId);

        /// <summary>
        /// Looks up by interface type instead of plugin id.
        /// </summary>
        ValueTask<bool> IsPluginAvailableAsync(Type interfaceType);

        ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId);

        ValueTask<List<PublishedPluginInfo>> GetPluginInfoAsync(Type interfaceType);

        event EventHandler<AgentDeets> PeerConnectedEvent;
        event EventHandler<AgentDeets> PeerDisconnectedEvent;
        event EventHandler<AgentDeets> PeerConnectFailedEvent;

        /// <summary>
        ///     Unified Agent use PublishPlugin.
        ///     This need to be called by some remote agents
        ///     This only contains the protocol implementation.  Unify agent can implement policy to handle the requests
        ///     * Duplicate entry
        ///     * What happens if the process name doesn't match that of the registered URL?
        /// </summary>
        /// <param name="pluginInfo"></param>
        /// <param name="plugin"></param>
        /// <returns></returns>
        ValueTask PublishPluginAsync(PublishedPluginInfo pluginInfo, object plugin);

        /// <summary>
        ///     Determines if another Agent is connected
        /// </summary>
        /// <param name="peerDeets"></param>
        /// <returns></returns>
        bool IsPeerConnected(AgentDeets peerDeets);

        /// <summary>
        ///     Use this method when a dynamic proxy wrapper is needed
        /// </summary>
        /// <param name="peerDeets"></param>
        /// <param name="cancellationToken"></param>
        void RequestConnectToPeer(AgentDeets peerDeets, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// </summary>
        /// <param name="interfaceType"></param>
        /// <param name="pluginInfo"></param>
        /// <returns></returns>
        ValueTask<object> GetInterfaceAsync(Type interfaceType, PublishedPluginInfo pluginInfo);
    }
}
