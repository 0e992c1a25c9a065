/*
 * Keeps track of the live peer links for this agent and the plugins it publishes to them. Incoming
 * links come through a pipe server, which the first PublishPlugin call starts. Outgoing links come
 * from a background retry loop launched by RequestConnectToPeer. Either way the duplex stream is
 * wrapped in a PeerInstance, added to an immutable list and set listening. Each PeerInstance then
 * calls back into PeerRegistered, RegistrationToPeerComplete and ClientDisconnected as its
 * handshake and lifetime progress. Writes to both collections happen under one lock, and lookups
 * only return links that are registered, published and not disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public class PeerConnectionManager : IPeerConnectionManager, Microsoft.IDisposableObservable, IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ILog _Logger;

        private readonly ITransportFactories _TransportFactories;
        /// <summary>
        /// Passed unchanged to every ConnectAsync attempt made by the retry loop in
        /// ConnectToPeerAsync.
        /// </summary>
        private readonly int _connectionTimeout;
        /// <summary>
        /// Retry waits for the reconnect loop: 10 seconds after an IOException, one minute after a
        /// timeout, a non-caller cancellation or an unexpected error, and one hour after an
        /// InvalidProgramException.
        /// </summary>
        private readonly TimeSpan _veryShortDisconnectDelay = new TimeSpan(0, 0, 10);
        private readonly TimeSpan _shortDisconnectDelay = new TimeSpan(0, 1, 0);
        private readonly TimeSpan _longDisconnectDelay = new TimeSpan(1, 0, 0);
        /// <summary>
        /// Guards every replacement of _publishedPlugins and _peerInstances and the checks made
        /// against them; because both collections are immutable, a reader outside the lock still
        /// sees a complete snapshot.
        /// </summary>
        private readonly object _SyncLock = new object();
        /// <summary>
        /// Null until the first PublishPlugin starts the server, and set back to null by Dispose.
        /// </summary>
        private IServerTransportStreamController _managerStreamProvider;
        /// <summary>
        /// Keyed by PluginId; PeerRegistered replays every entry to each newly registered peer.
        /// </summary>
        private ImmutableDictionary<Guid, LocalPublishedPlugin> _publishedPlugins = ImmutableDictionary<Guid, LocalPublishedPlugin>.Empty;
        /// <summary>
        /// Holds each PeerInstance from creation until it is denied or disconnected, including
        /// links still registering, so lookups must filter on IsPublished and IsDisposed.
        /// </summary>
        private ImmutableList<PeerInstance> _peerInstances = ImmutableList<PeerInstance>.Empty;

        public PeerConnectionManager(ILog logger, ITransportFactories transportFactories, AgentDeets agentDeets, int connectionTimeout)
        {
            Microsoft.Requires.NotNull(logger, nameof(logger));
            Microsoft.Requires.NotNull(transportFactories, nameof(transportFactories));
            Microsoft.Requires.NotNull(agentDeets, nameof(agentDeets));

            _Logger = logger;
            OurAgentDeets = agentDeets;
            _TransportFactories = transportFactories;
            _connectionTimeout = connectionTimeout;
            // Without a pipe name no incoming links are accepted, but outward connections through
            // RequestConnectToPeer still work.
            if (string.IsNullOrEmpty(OurAgentDeets.PeerPipeName))
            {
                _Logger.Info("No pipename provided for PeerConnectionManager. Peer pipe server will never be started.");
            }
        }

        public event EventHandler<AgentDeets> PeerConnectedEvent;

        public event EventHandler<AgentDeets> PeerDisconnectedEvent;

        public event EventHandler<AgentDeets> PeerConnectFailedEvent;

        public ImmutableDictionary<Guid, LocalPublishedPlugin> LocalPublishedPlugins => _publishedPlugins;
        internal AgentDeets OurAgentDeets { get; private set; }

        private void StartServer()
        {
            if (!string.IsNullOrEmpty(OurAgentDeets.PeerPipeName))
            {
                _managerStreamProvider = _TransportFactories.CreatePeerServerStreamProvider(OurAgentDeets);
                _managerStreamProvider.NewConnectionEvent += OnClientConnected;
                _managerStreamProvider.Start();
            }
        }

        /// <summary>
        /// Fired by the server for each incoming connection; a non-duplex stream fails the argument
        /// check before any state changes.
        /// </summary>
        private void OnClientConnected(object source, ConnectionInfo connectionInfo)
        {
            Microsoft.Requires.NotNull(connectionInfo, nameof(connectionInfo));
            Microsoft.Requires.Argument(connectionInfo.Stream.IsDuplex, nameof(connectionInfo.Stream.IsDuplex),
                "Expected IsDuplex to be true, but was false");
            IFullDuplex fullDuplexTransportStream = (IFullDuplex) connectionInfo.Stream;
            // The instance is added to the list before StartListening, so it is already present
            // when its registration reaches PeerRegistered and RegistrationToPeerComplete; the
            // latter ignores instances that are not in the list.
            lock (_SyncLock)
            {
                PeerInstance newPeer;
                try
                {
                    _Logger?.Trace("Peer has connected... awaiting registration.");
                    newPeer = new PeerInstance(_Logger, fullDuplexTransportStream.FullDuplexStream, this);
                }
                catch (Exception e)
                {
                    _Logger.Error(e,
                        "Exception while initializing a new PeerInstance for \"" +
                        connectionInfo.TransportContext.ClientIdentifier + "\"");
                    // No PeerInstance took ownership of the stream, so it is closed here.
                    fullDuplexTransportStream.FullDuplexStream.Dispose();
                    return;
                }

                _peerInstances = _peerInstances.Add(newPeer);
                newPeer.StartListening();
            }
        }

        /// <summary>
        /// Called by PeerInstance.RegisterSubAgentAsync when the remote side announces itself. It
        /// either accepts and replays local plugins, returning true, or throws. The throw settles
        /// two links between the same pair of agents: only the side whose Id compares greater
        /// denies the later one. The lower side accepts both, and its counterpart does the denying.
        /// </summary>
        internal bool PeerRegistered(PeerInstance peerInstance)
        {
            lock (_SyncLock)
            {
                var simultaneousConnections =
                    _peerInstances.FindAll(p => p != peerInstance && p.PeerAgentDeets == peerInstance.PeerAgentDeets && !p.IsDisposed);
                if (simultaneousConnections.Count >= 1)
                {
                    // Example: if our Id compares greater than the peer's, CompareTo returns a
                    // positive value and this side denies; on the peer's side the same comparison
                    // is negative, so it never denies.
                    if (OurAgentDeets.Id.CompareTo(peerInstance.PeerAgentDeets.Id) > 0)
                    {
                        _Logger.Info("Simultaneous peer connections detected to \"" +
                                         peerInstance.PeerAgentDeets.Name + "\"");
                        if (simultaneousConnections.Count == 1)
                        {
                            _Logger.Info("Denying registration from \"" + peerInstance.PeerAgentDeets.Name +
                                             "\" Instance ID: " + peerInstance.InstanceId);
                        }
                        else
                        {
                            _Logger.Error(
                                "A clash between MULTIPLE peer connections detected. Denying connection from \"" +
                                    peerInstance.PeerAgentDeets.Name + "\" to \"" + OurAgentDeets.Name + "\"");
                        }
                        // Removed before throwing, so RegistrationToPeerComplete later finds it
                        // missing and never reports it as connected.
                        _peerInstances = _peerInstances.Remove(peerInstance);
                        throw new SimultaneousConnectionException(OurAgentDeets, peerInstance.PeerAgentDeets);
                    }
                }
                _Logger.Info(OurAgentDeets.Name + " has accepted a peer registration for " +
                                          peerInstance.PeerAgentDeets.Name + ". Instance ID:  " +
                                          peerInstance.InstanceId);
                // We have registered this peer, now we need to publish local plugins
                foreach (LocalPublishedPlugin localPublishedPlugin in _publishedPlugins.Values)
                {
                    // The types are validated again for each registering peer rather than taken
                    // from the stored entry.
                    foreach (KeyValuePair<Type, List<Type>> exposedType in
                        localPublishedPlugin.PluginInfo.ValidateAndRetrieveTypes(localPublishedPlugin.Plugin, _Logger))
                    {
                        peerInstance.PublishInterface(exposedType, localPublishedPlugin.Plugin,
                            localPublishedPlugin.PluginInfo);
                        _Logger.Info("===> Plugin " + localPublishedPlugin.PluginInfo.ClassName + " published by " +
                                          OurAgentDeets.Name + " for Type " + exposedType.Key.Name + " <===");
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Reached from the background task in PeerInstance once our own outgoing registration has
        /// finished, meaning both directions of the handshake are done.
        /// </summary>
        internal void RegistrationToPeerComplete(PeerInstance peerInstance)
        {
            lock (_SyncLock)
            {
                // A denied or dropped link has left the list and is not reported.
                if (!_peerInstances.Contains(peerInstance))
                {
                    return;
                }
                // Setting IsPublished makes the link visible to FindActiveInstance and lets
                // ClientDisconnected later raise PeerDisconnectedEvent for it.
                peerInstance.IsPublished = true;
                // Handlers run while _SyncLock is held, so a handler that waits on another thread
                // using this manager can block.
                PeerConnectedEvent?.Invoke(this, peerInstance.PeerAgentDeets);
            }
        }

        /// <summary>
        ///     Cleans up a disconnected peer and its remote objects
        /// </summary>
        internal void ClientDisconnected(PeerInstance instance)
        {
            // The removal happens under the lock, while the event and disposal below happen
            // outside it.
            lock (_SyncLock)
            {
                _Logger?.Trace("Peer " + instance.PeerAgentDeets?.Name + " has disconnected.");
                _peerInstances = _peerInstances.Remove(instance);
            }

            // Only links that were reported through PeerConnectedEvent are reported as
            // disconnected, so the two events pair up.
            if (instance.IsPublished)
            {
                PeerDisconnectedEvent.AsyncFireAndForget(this, instance.PeerAgentDeets,
                    CancellationToken.None, _Logger);
            }

            // PeerInstance.Dispose unsubscribes from the RPC Disconnected event before closing, so
            // disposing here does not re-enter this method.
            instance.Dispose();
        }

        /// <summary>
        /// True only when exactly one registered, published, undisposed link matches;
        /// FindActiveInstance throws if more than one does.
        /// </summary>
        public bool IsPeerConnected(AgentDeets peerInfo)
        {
            return FindActiveInstance(peerInfo) != null;
        }

        /// <summary>
        /// Returns without waiting: the task from ConnectToPeerAsync is discarded. Connection
        /// failures show up only in the log and in PeerConnectFailedEvent, and cancelling the token
        /// ends the retry loop.
        /// </summary>
        public void RequestConnectToPeer(AgentDeets targetPeerInfo, CancellationToken cancellationToken)
        {
            if (FindActiveInstance(targetPeerInfo) != null)
            {
                return;
            }
            ConnectToPeerAsync(targetPeerInfo, cancellationToken, _connectionTimeout);
        }
        /// <summary>
        /// Validation runs before taking the lock. A duplicate PluginId throws before any peer is
        /// touched. The plugin is pushed to every current link, then stored so that links
        /// registering later receive it through PeerRegistered.
        /// </summary>
        public void PublishPlugin(PublishedPluginInfo pluginInfo, object plugin)
        {
            Microsoft.Requires.NotNull(pluginInfo, nameof(pluginInfo));
            Microsoft.Requires.NotNull(plugin, nameof(plugin));

            Dictionary<Type, List<Type>> exposedTypes = pluginInfo.ValidateAndRetrieveTypes(plugin, _Logger);
            lock (_SyncLock)
            {
                if (_publishedPlugins.ContainsKey(pluginInfo.PluginId))
                {
                    throw new PluginAlreadyPublishedException(pluginInfo.PluginId,
                        $"Plugin with Id {pluginInfo.PluginId} has already been published.");
                }

                // Includes links still in their handshake, not only published ones.
                foreach (PeerInstance instance in _peerInstances)
                {
                    foreach (KeyValuePair<Type, List<Type>> exposedType in exposedTypes)
                    {
                        instance.PublishInterface(exposedType, plugin, pluginInfo);
                    }
                }

                _publishedPlugins = _publishedPlugins.Add(pluginInfo.PluginId,
                    new LocalPublishedPlugin(pluginInfo, plugin));
            }

            // Checked outside the lock; the server is started only on the first publish and never
            // after Dispose.
            if (_managerStreamProvider == null && !IsDisposed)
            {
                StartServer();
            }
        }

        /// <summary>
        /// Throws if the interface is not among the plugin's exposed types or if no single active
        /// link to the publishing agent exists; otherwise that link builds or reuses the proxy.
        /// </summary>
        public object RetrieveInterface(Type interfaceType, PublishedPluginInfo pluginInfo)
        {
            Microsoft.Requires.NotNull(pluginInfo.PublishingAgentInformation, nameof(pluginInfo.PublishingAgentInformation));

            AgentDeets peerSubAgentDeets = pluginInfo.PublishingAgentInformation;
            List<string> failureMessages;
            if (!pluginInfo.GetExposedInterfaceTypes(out failureMessages, _Logger)
                .Contains(interfaceType))
            {
                throw new DynamicInterfaceProxyException(interfaceType.Name, pluginInfo.PluginId);
            }

            PeerInstance activeInstance = FindActiveInstance(peerSubAgentDeets);
            if (activeInstance == null)
            {
                throw new InvalidOperationException(string.Format(
                    "No active PeerInstance for plugin Id: \"{0}\"",
                    pluginInfo.PluginId));
            }

            return activeInstance.RetrieveInterface(interfaceType, pluginInfo);
        }

        internal void DisconnectPeer(AgentDeets deets)
        {
            _Logger.Info("Disconnecting Peer: " + deets.Name);
            // Matches with Equals, whereas the other lookups use ==; a peer not yet registered has
            // no deets and does not match. The event is raised whether or not the peer had been
            // published.
            foreach (PeerInstance peerInstance in _peerInstances)
            {
                if (deets.Equals(peerInstance.PeerAgentDeets))
                {
                    // Dispose detaches the instance from its RPC Disconnected event, so
                    // ClientDisconnected is not called and the instance stays in _peerInstances;
                    // lookups skip it through IsDisposed.
                    peerInstance.Dispose();
                    PeerDisconnectedEvent?.Invoke(this, peerInstance.PeerAgentDeets);
                }
            }
        }

        /// <summary>
        ///     Queries for a single active/connected PeerInstance. If there is more than one active peer,
        ///     then an exception will be thrown.
        /// </summary>
        /// <param name="agentDeets">The <see cref="AgentDeets" /> of the peer to get the active PeerInstance for</param>
        /// <returns></returns>
        private PeerInstance FindActiveInstance(AgentDeets agentDeets)
        {
            ImmutableList<PeerInstance> collection;
            // We don't want to let a remotePlugin on another thread connect to a PeerInstance object we find
            // while another thread disposes it!
            lock (_SyncLock)
            {
                // Only links that are registered to this agent, not disposed, and published count
                // as active.
                collection = _peerInstances.FindAll(i =>
                    i.PeerAgentDeets == agentDeets && !i.IsDisposed
                    && i.IsPublished);
                if (collection.Count == 1)
                {
                    return collection[0];
                }

                if (collection.Count == 0)
                {
                    return null;
                }

                var msg = string.Format("More than one active peer was found for SubAgent \"{0}\" with ID: \"{1}\"",
                    agentDeets.Name, agentDeets.Id);
                _Logger.Error(msg);
                throw new InvalidOperationException(msg);
            }
        }

        /// <summary>
        /// The lock only covers capturing the arguments and starting Task.Run. The background loop
        /// then reuses one client provider across attempts and waits the current delay, which is
        /// zero the first time. It picks the next delay from the failure type and stops once a
        /// stream is obtained or the token is cancelled. If cancellation happens during Task.Delay,
        /// the returned task ends canceled.
        /// </summary>
        private Task ConnectToPeerAsync(AgentDeets peerInfo, CancellationToken cancellationToken, int timeout)
        {
            CancellationToken localCancellationToken;
            AgentDeets localPeerInfo;
            lock (_SyncLock)
            {
                localPeerInfo = peerInfo;
                localCancellationToken = cancellationToken;
                return Task.Run(async () =>
                {
                    Stream stream = null;
                    TimeSpan delay = new TimeSpan(0);
                    IClientTransportStreamController clientStreamProvider = _TransportFactories.CreatePeerClientStreamProvider(peerInfo, OurAgentDeets);
                    do
                    {
                        // This just might throw an OperationCanceledException - just let it if it does
                        await Task.Delay(delay, localCancellationToken);
                        try
                        {
                            // This might throw too - let it.
                            IFullDuplex fullDuplexTransportStream = (IFullDuplex)(await clientStreamProvider.ConnectAsync(cancellationToken, timeout)).Stream;
                            stream = fullDuplexTransportStream.FullDuplexStream;
                        }
                        catch (OperationCanceledException)
                        {
                            localCancellationToken.ThrowIfCancellationRequested();
                            delay = _shortDisconnectDelay;
                        }
                        catch (TimeoutException)
                        {
                            delay = _shortDisconnectDelay;
                        }
                        catch (IOException)
                        {
                            delay = _veryShortDisconnectDelay;
                        }
                        catch (InvalidProgramException)
                        {
                            delay = _longDisconnectDelay;
                        }
                        catch (Exception e)
                        {
                            _Logger.Error(
                                $"Exception occurred while trying to connect to peer \"{localPeerInfo.Name}\" with Id: \"{localPeerInfo.Id}\". Ex: {e}");
                            // Raised on every attempt that fails this way, while the loop keeps
                            // retrying.
                            PeerConnectFailedEvent?.Invoke(this, localPeerInfo);
                            delay = _shortDisconnectDelay;
                        }
                    } while (stream == null && !localCancellationToken.IsCancellationRequested);
                    // Cancellation observed after the loop ends the task without creating a peer.
                    if (localCancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Same wrap, add and listen sequence as OnClientConnected, so the handshake
                    // callbacks find the new instance in the list.
                    lock (_SyncLock)
                    {
                        PeerInstance newPeer;
                        try
                        {
                            _Logger?.Trace("We have connected to peer \"" + peerInfo.Name + "\"");
                            newPeer = new PeerInstance(_Logger, stream, this);
                        }
                        catch (Exception e)
                        {
                            _Logger.Error(e, "Exception while initializing a new PeerInstance for \"" +
                                                      peerInfo.Name + "\"");
                            stream.Dispose();
                            return;
                        }

                        _peerInstances = _peerInstances.Add(newPeer);
                        newPeer.StartListening();
                    }
                });
            }
        }

        #region IDisposable methods

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The server is stopped first so no new incoming link is added while peers are being torn
        /// down. Peers are disposed outside the lock, and because each disposal unsubscribes from
        /// its RPC events, none of them call back into ClientDisconnected. IsDisposed is set even
        /// when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (_managerStreamProvider != null)
                    {
                        _managerStreamProvider.NewConnectionEvent -= OnClientConnected;
                        _managerStreamProvider.Stop();
                        _managerStreamProvider.Dispose();
                        _managerStreamProvider = null;
                    }

                    // Dispose each peer individually rather than clearing the collection first,
                    // so that anything still holding a PeerInstance sees it disposed in due process.
                    foreach (PeerInstance peerInstance in _peerInstances)
                    {
                        if (!peerInstance.IsDisposed)
                        {
                            peerInstance.Dispose();
                        }
                    }

                    lock (_SyncLock)
                    {
                        _peerInstances = ImmutableList<PeerInstance>.Empty;
                    }
                }

                IsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
