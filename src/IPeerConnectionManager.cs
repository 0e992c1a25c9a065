using System;
using System.Collections.Immutable;
using System.Threading;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Manages connections to peer agents and the plugins this agent publishes.
    /// </summary>
    public interface IPeerConnectionManager : IDisposableObservable
    {
        event EventHandler<AgentDeets> PeerConnectedEvent;
        event EventHandler<AgentDeets> PeerDisconnectedEvent;
        event EventHandler<AgentDeets> PeerConnectFailedEvent;

        /// <summary>
        /// Immutable, so callers can enumerate it while publishing changes it.
        /// </summary>
        ImmutableDictionary<Guid, LocalPublishedPlugin> LocalPublishedPlugins { get; }

        /// <summary>
        ///     Determines if another Agent is connected
        /// </summary>
        /// <param name="peerInfo"></param>
        /// <returns></returns>
        bool IsPeerConnected(AgentDeets peerInfo);

        /// <summary>
        ///     Requests a connection to another Agent
        /// </summary>
        /// <param name="targetPeerInfo"></param>
        /// <param name="cancellationToken"></param>
        void RequestConnectToPeer(AgentDeets targetPeerInfo, CancellationToken cancellationToken);

        /// <summary>
        ///     Requests the Unifying Agent to publish the Plugin.
        /// </summary>
        /// <param name="pluginInfo">The Remote plugin info to publish</param>
        /// <param name="plugin">The Remote Plugin object</param>
        void PublishPlugin(PublishedPluginInfo pluginInfo,
            object plugin);

        /// <summary>
        /// Returns a local object(cached or cache new PublishedPluginInfo), object is NOT a shared object
        /// </summary>
        /// <param name="interfaceType">Type of interface that is supported by a Plugin </param>
        /// <param name="pluginInfo">PublishedPluginInfo for a selected interface to retrieve </param>
        /// <returns></returns>
        object RetrieveInterface(Type interfaceType, PublishedPluginInfo pluginInfo);
    }
}
