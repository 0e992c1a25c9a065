/*
 * Keeps a subagent connected and registered to a unifying agent over JSON-RPC, and passes plugin
 * publishing and peer operations on to a peer connection manager. Start launches a background task
 * that connects, retrying with delays and waiting on a named server-availability event. It then
 * attaches an IRemoteManagement proxy, registers, signals readiness, republishes local plugins and
 * may start a keep-alive loop. When the RPC connection drops, OnDisconnected tears down the
 * connection state and schedules another attempt 250 ms later, unless disposal has begun.
 * OnDisconnected and Dispose share a lock, and remote-management calls require Registered to be
 * true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    internal class PluginManagementClient : IPluginManagement
    {
        private readonly AgentDeets _AgentDeets;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ILog _Logger;
        protected readonly IClientTransportStreamController _ClientStreamProvider;
        protected readonly IPeerConnectionManager _PeerConnectionMngr;

        /// <summary>
        /// Flag that Start flips from 0 to 1 with Interlocked, so only the first call begins
        /// connecting.
        /// </summary>
        private int _clientStarted = 0;
        protected JsonRpc _rpcToUnifyingAgent;
        private IRemoteManagement _remotePluginManager;
        /// <summary>
        /// Most recent background connect-and-register attempt; each new attempt waits on it for up
        /// to 5 s, and Dispose waits on it the same way.
        /// </summary>
        private Task _connectionAndRegistrationTask;
        /// <summary>
        /// Set after an incompatible registration so the next connect waits on the named event even
        /// if the server looks available; cleared once a stream is obtained.
        /// </summary>
        private bool _waitForServerAvailability = false;
        /// <summary>
        /// Cancelled by Dispose; its token stops the connect loop, the waits inside it and any
        /// scheduled reconnect.
        /// </summary>
        private readonly CancellationTokenSource _pluginDisposalCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Retry delay of 10 s used after most connect failures.
        /// </summary>
        private readonly TimeSpan _veryShortDisconnectDelay = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Retry delay of 1 hour, used only after InvalidProgramException.
        /// </summary>
        private readonly TimeSpan _longDisconnectDelay = new TimeSpan(1, 0, 0);
        /// <summary>
        /// Pause between a disconnect and the next connect-and-register attempt.
        /// </summary>
        private readonly TimeSpan _retryDelay = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Server identifier taken from the stream provider; it names the event the server signals
        /// when it becomes available.
        /// </summary>
        private readonly string _EventName;
        /// <summary>
        /// Passed unchanged to the provider's ConnectAsync on every attempt.
        /// </summary>
        private readonly int _ConnectionTimeout;
        /// <summary>
        /// Upper bound of 5 minutes for one wait on the availability event; after it expires the
        /// connection is attempted anyway.
        /// </summary>
        private readonly TimeSpan _serverAvailabliltyTimeout = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Replaced with an empty dictionary on every disconnect and cleared on disposal.
        /// </summary>
        private ImmutableDictionary<string, object> _dynamicProxyCache = ImmutableDictionary<string, object>.Empty;
        private readonly TimeSpan _KeepAliveTime = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Created after each successful registration that needs keep-alive; cancelled and set to
        /// null on disconnect and on disposal.
        /// </summary>
        private CancellationTokenSource _keepAliveCancelationSource;

        /// <summary>
        /// Held by OnDisconnected and Dispose so that teardown and reconnect scheduling never run
        /// at the same time.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _DisposeDisconnectLock = new object();

        /// <summary>
        /// Validates the inputs, creates a client stream provider for the agent's elevation mode
        /// and subscribes to the peer manager's three events so they can be raised again from this
        /// object; DisposePeerConnectionMngr removes these handlers.
        /// </summary>
        public PluginManagementClient(AgentDeets agentDeets,
                                      IClientTransportFactory transportFactories,
                                      IPeerConnectionManager peerConnectionMngr,
                                      int connectionTimeout,
                                      ILog logger)
        {
            Requires.NotEmpty(agentDeets.Id, nameof(agentDeets.Id));
            Requires.NotNull(agentDeets.Name, nameof(agentDeets.Name));
            Requires.NotNull(logger, nameof(logger));
            Requires.NotNull(transportFactories, nameof(transportFactories));
            Requires.NotNull(peerConnectionMngr, nameof(peerConnectionMngr));

            _AgentDeets = agentDeets;
            _ClientStreamProvider = transportFactories.CreateRPMClientStreamProvider(_AgentDeets.Elevated);
            _PeerConnectionMngr = peerConnectionMngr;
            _PeerConnectionMngr.PeerConnectedEvent += new EventHandler<AgentDeets>(OnPeerConnected);
            _PeerConnectionMngr.PeerDisconnectedEvent += new EventHandler<AgentDeets>(OnPeerDisconnected);
            _PeerConnectionMngr.PeerConnectFailedEvent += new EventHandler<AgentDeets>(OnPeerConnectFailed);
            _Logger = logger;
            _ConnectionTimeout = connectionTimeout;
            // Must run after the stream provider is created, since the name comes from it.
            _EventName = _ClientStreamProvider.ServerIdentifier;
        }

        /// <summary>
        /// True from a successful RegisterSubAgentAsync until the next disconnect or disposal;
        /// guards every call to the remote manager.
        /// </summary>
        public bool Registered { get; private set; }

        /// <summary>
        /// Connects to the unifying agent and registers the subagent with the unifying agent.
        ///
        /// Should only be called once and should be called once.
        /// </summary>
        public void Start()
        {
            // Atomically swaps 0 for 1; a caller that finds 1 already there returns without
            // starting another attempt.
            if (Interlocked.CompareExchange(ref _clientStarted, 1, 0) == 1)
            {
                return;
            }

            ConnectAndRegister();
        }

        /// <summary>
        /// Handles retries of connection and registration with ConnectAsync and RegisterSubAgentAsync
        /// respectively.
        /// </summary>

        // Warning suppressed because we use our own retry system.
        [SuppressMessage("Usage", "VSSDK005:Avoid -- or consider JTF.ForgetAndLogOnFailure", Justification = "We use our own retry system.")]
        private void ConnectAndRegister()
        {
            // Once disposal has requested cancellation, no new attempt is queued.
            if (_pluginDisposalCancellationSource.IsCancellationRequested)
            {
                return;
            }

            // The previous task is captured before the field is replaced, so the new attempt can
            // wait for it and attempts run one after another.
            var previousConnectionTask = _connectionAndRegistrationTask;
            _connectionAndRegistrationTask =
                Task.Run(async () =>
                {
                    // Wait for the previous connection and registration attempt to finish.
                    if (previousConnectionTask?.Wait(5000) == false)
                    {
                        // After the 5 s wait the new attempt continues anyway; the blocking Wait
                        // holds a thread-pool thread meanwhile.
                        _Logger?.Warning($"Waiting on previous connect task timed out! Task Status: {previousConnectionTask?.Status}");
                    }

                    // Connecting while registered would create a second connection, so the attempt
                    // stops here.
                    if (Registered)
                    {
                        _Logger?.Warning("We should not be Registered if we are about to connect! Aborting...");
                        return;
                    }

                    try
                    {
                        _Logger?.Info(_AgentDeets.Name + " : Attempting to connect to unifying agent. Please stand by...");

                        // The steps must run in this order: connecting creates the proxy,
                        // registering sets Registered and hooks events, and republishing calls the
                        // proxy.
                        var cancellationToken = _pluginDisposalCancellationSource.Token;
                        await ConnectToManagerAsync(cancellationToken);
                        await RegisterSubAgentAsync(cancellationToken);
                        await RepublishPluginsToManagerAsync(cancellationToken);

                        // Keep-alive is started only when the registry check succeeds; the loop
                        // runs until its source is cancelled.
                        if (KeepAliveHelper.IsKeepAliveRequired(RegistryWrapper.LocalMachine, _Logger))
                        {
                            _keepAliveCancelationSource = new CancellationTokenSource();
                            // The task is not awaited, so this attempt finishes while the loop
                            // keeps running.
                            _ = PeriodicKeepAliveAsync(_KeepAliveTime, _keepAliveCancelationSource.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation comes only from the disposal token, so no retry is
                        // scheduled here.
                        _Logger?.Info(_AgentDeets.Name + " - ConnectAndRegister has been canceled.");
                    }
                    catch (IncompatibleSubagentRegistrationException IEx)
                    {
                        // This is unrecoverable.
                        _Logger?.Error($"ConnectAndRegister {IEx.Message}");
                        // The next connect will then wait for the server's availability event.
                        // Disposing the RPC raises Disconnected, and OnDisconnected schedules that
                        // next attempt.
                        _waitForServerAvailability = true;
                        _rpcToUnifyingAgent.Dispose();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Errors after registration, such as in republishing, leave the connection
                        // open; only an unregistered connection is disposed.
                        _Logger?.Error(ex, $"{_AgentDeets.Name} - ConnectAndRegister");
                        // As after an incompatible registration, disposing the RPC connection raises
                        // Disconnected, which schedules the next attempt.
                        if (!Registered)
                        {
                            // Disposal raises Disconnected, whose handler schedules the retry
                            // after a 250 ms delay.
                            _rpcToUnifyingAgent?.Dispose();
                        }
                    }
                });
        }


        /// <summary>
        /// Attempts to connect to the unifying agent.
        /// </summary>
        /// <returns>
        /// An awaitable task to connect to the unifying agent.
        /// </returns>
        protected virtual async Task ConnectToManagerAsync(CancellationToken cancellationToken)
        {
            // Stays null until a connection succeeds; the loop repeats while it is null and the
            // token is not cancelled.
            Stream stream = null;
            // Zero on the first pass, so the first attempt is made immediately; later passes use
            // the delay chosen by the last failure.
            var delay = new TimeSpan(0, 0, 0);

            do
            {
                // Throws OperationCanceledException when the token is cancelled during the delay,
                // which ends the whole attempt.
                await Task.Delay(delay, cancellationToken);

                try
                {
                    stream = await ConnectInternalAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Asserts that the cancellation came from this token before passing it on.
                    Assumes.True(cancellationToken.IsCancellationRequested);
                    throw;
                }
                catch (TimeoutException)
                {
                    // Timeouts, I/O errors and an unavailable server all retry after 10 s.
                    delay = _veryShortDisconnectDelay;
                }
                catch (IOException)
                {
                    delay = _veryShortDisconnectDelay;
                }
                catch (InvalidProgramException)
                {
                    // This failure type waits 1 hour before the next try.
                    delay = _longDisconnectDelay;
                }
                catch (RPC.Transport.Exceptions.ServerNotAvailableException)
                {
                    delay = _veryShortDisconnectDelay;
                }
                catch (Exception ex)
                {
                    // Unexpected failures are logged, then retried after 10 s like the known ones.
                    _Logger?.Error(ex, $"{_AgentDeets.Name} - ConnectToManagerAsync");
                    delay = _veryShortDisconnectDelay;
                }
            } while (stream == null && !cancellationToken.IsCancellationRequested);

            // The loop can end by cancellation with no stream, and then no RPC objects are
            // created.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // A stream was obtained, so later connects stop forcing a wait on the availability
            // event.
            _waitForServerAvailability = false;

            _rpcToUnifyingAgent = JsonRpcFactories.CreateManagementRpc(stream, _Logger);
            // Subscribed before listening starts, so a disconnect during startup still reaches
            // OnDisconnected.
            _rpcToUnifyingAgent.Disconnected += OnDisconnected;
            // Method and event names get the prefix "IRemoteManagement:" so they address that
            // interface's handlers on the unifying agent.
            _remotePluginManager = _rpcToUnifyingAgent.Attach<IRemoteManagement>(new JsonRpcProxyOptions
            {
                MethodNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
                EventNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
            });

            // Listening starts only after the proxy is attached, so the proxy exists before any
            // incoming event is handled.
            _rpcToUnifyingAgent.StartListening();

            _Logger?.Info(_AgentDeets.Name + " : Connection established to unifying agent.");
        }

        /// <summary>
        /// This method is a wrapper around the RPM provider ConnectAsync method. It manages the act of waiting for the server to become available
        /// to accept the incomming connection. It implements the named event notification mechanism that allows the subagent to know when the server
        /// is available to accept the incomming connection.
        /// </summary>
        /// <param name="cancellationToken"> Cancellation token to cancel connection operation</param>
        /// <returns>The full duplex stream of the established connection.</returns>
        private async Task<Stream> ConnectInternalAsync(CancellationToken cancellationToken)
        {
            // If the connection failed due to unavailable server, wait for a named event to be signalled by the server at startup.
            if (!_ClientStreamProvider.IsServerAvailable() || _waitForServerAvailability)
            {
                // Blocks this thread for up to 5 minutes, until the named event is set or the
                // token is cancelled.
                WaitForServerToConnect(cancellationToken);
            }

            // Returns the full-duplex stream of the connection made by the provider, passing along
            // the connection timeout.
            return (await _ClientStreamProvider.ConnectAsync(cancellationToken, _ConnectionTimeout).ConfigureAwait(false)).Stream.FullDuplexStream;
        }

        /// <summary>
        /// This method waits for the named event to notify the subagent the server is available on the named pipe resource ID.
        /// </summary>
        /// <param name="cancellationToken"> Cancellation token to cancel connection operation</param>
        private void WaitForServerToConnect(CancellationToken cancellationToken)
        {
            // Repeats the caller's test, so a direct call with an available server and no forced
            // wait returns at once.
            if (_ClientStreamProvider.IsServerAvailable() && (_waitForServerAvailability == false))
            {
                return;
            }

            try
            {
                using EventWaitHandle eventWaitHandle = NamedManualResetEventWaitHandle.GetNamedManualResetEventWaitHandle(_EventName, out bool created, _Logger);

                // Null when the named event could not be obtained; the caller then tries to
                // connect without waiting.
                if (eventWaitHandle != null)
                {
                    // Raising an event to wake up the server may happen while the server is not waiting for a connection. Let's make sure we are on the same page.
                    if (eventWaitHandle.WaitOne(0) && !_ClientStreamProvider.IsServerAvailable())
                    {
                        _Logger.Warning("WaitForServerToConnect : Event is set when pipe server is not available, clearing ... ");
                        eventWaitHandle.Reset();
                    }

                    _Logger.Warning("WaitForServerToConnect : Server is not available, waiting for the server to start.");

                    // Returns when the event is set, the token is cancelled or 5 minutes pass; a
                    // timeout is only logged, and the caller still tries to connect.
                    if (WaitHandle.WaitAny(new[] { eventWaitHandle, cancellationToken.WaitHandle }, _serverAvailabliltyTimeout) == WaitHandle.WaitTimeout)
                    {
                        _Logger.Trace("WaitForServerToConnect : server availability wait handle has timed out.");
                    }
                    else
                    {
                        _Logger.Trace("WaitForServerToConnect : " + NamedManualResetEventWaitHandle.GenerateEventName(_EventName) + " named event received.");
                        _Logger.Info("WaitForServerToConnect : server is ready establishing connection...");
                    }
                }
                else
                {
                    _Logger.Warning("WaitForServerToConnect : Unable to retrieve the server availability named event.");
                }
            }
            catch (Exception ex)
            {
                // Any failure while getting or waiting on the event is logged and swallowed, so a
                // connect attempt still follows.
                _Logger.Error(ex, "Exception was thrown while trying to get server availability.");
            }

            // Turns a wake-up caused by cancellation into OperationCanceledException for
            // ConnectToManagerAsync.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Registers the sub agent with the unifying agent.
        /// </summary>
        /// <returns>
        /// An awaitable task to register the sub agent with the unifying agent.
        /// </returns>
        private async Task RegisterSubAgentAsync(CancellationToken cancellationToken)
        {
            // Registration comes before the event subscriptions, so published and lost events are
            // forwarded only once this agent is registered.
            await _remotePluginManager.RegisterSubAgentAsync(_AgentDeets).ConfigureAwait(false);
            _remotePluginManager.PluginPublishedEvent += OnPluginPublishedEvent;
            _remotePluginManager.PluginLostEvent += OnPluginLostEvent;

            // Set before ReadyForEventsAsync, so handlers of incoming events can already pass the
            // Registered checks.
            Registered = true;

            _Logger?.Info(_AgentDeets.Name + " : Registered");

            _Logger?.Verbose(_AgentDeets.Name + " : Finalizing the handshake. Notifying unifying agent we are ready for events.");
            // Completes the handshake by telling the unifying agent it may now send events.
            await _remotePluginManager.ReadyForEventsAsync();

            // If disposal began during the handshake, this throws and RpcSystemAvailableEvent is
            // not raised.
            cancellationToken.ThrowIfCancellationRequested();
            RpcSystemAvailableEvent?.Invoke(this, null);
        }

        private async Task RepublishPluginsToManagerAsync(CancellationToken cancellationToken)
        {
            // Publish our own plugins to the manager if the unifying agent SubAgent connection was lost and now reestablished.
            if (_PeerConnectionMngr.LocalPublishedPlugins != null && _PeerConnectionMngr.LocalPublishedPlugins.Count > 0)
            {
                // Cancellation stops the loop without throwing, so plugins not yet republished are
                // skipped.
                foreach (var kvp in _PeerConnectionMngr.LocalPublishedPlugins.Values)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    _Logger.Info($"{nameof(RepublishPluginsToManagerAsync)} publishing {kvp.PluginInfo.PluginId} to peers.");

                    // Plugins the manager already knows are not registered again; the others are
                    // registered one at a time.
                    if (!await _remotePluginManager.IsPluginAvailableAsync(kvp.PluginInfo.PluginId))
                    {
                        await _remotePluginManager.RegisterPluginAsync(kvp.PluginInfo);
                    }

                    _Logger.Info($"{nameof(RepublishPluginsToManagerAsync)} published {kvp.PluginInfo.PluginId} to peers.");
                }
            }
        }

        /// <summary>
        /// Sends KeepAliveAsync after every interval, for example every 10 s with _KeepAliveTime.
        /// Task.Delay throws when the token is cancelled, which ends the task.
        /// </summary>
        private async Task PeriodicKeepAliveAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(interval, cancellationToken);

                try
                {
                    await _remotePluginManager.KeepAliveAsync();
                }
                catch (RemoteMethodNotFoundException)
                {
                    _Logger.Info("Probable interface mismatch as the keep alive function was not found! Stopping the keep alive feature.");
                    // A missing remote method means the manager lacks this call; cancelling the
                    // source stops the loop at its next check. Other exceptions propagate and end
                    // the task.
                    _keepAliveCancelationSource.Cancel();
                }
            }
        }

        #region Connection Lifetime management
        /// <summary>
        /// Runs under the shared lock. It clears all per-connection state, raises
        /// RpcSystemUnavailableEvent and schedules a new connect-and-register attempt unless
        /// disposal has started.
        /// </summary>
        private void OnDisconnected(object sender, JsonRpcDisconnectedEventArgs? args)
        {
            lock (_DisposeDisconnectLock)
            {
                // After Dispose, no reconnect is scheduled and the state Dispose already cleared
                // is left alone.
                if (IsDisposed)
                {
                    _Logger?.Info(_AgentDeets.Name + " : Disconnected from unifying agent! Will not reconnect because client has been disposed.");
                    return;
                }

                // Local disposal and remote termination are logged as info; any other reason is a
                // warning and includes the exception when there is one.
                if (args.Reason == DisconnectedReason.LocallyDisposed || args.Reason == DisconnectedReason.RemotePartyTerminated)
                {
                    _Logger?.Info($"{_AgentDeets.Name} : Disconnected from unifying agent! Reason: {args.Reason} Description: {args.Description}");
                }
                else
                {
                    _Logger?.Warning($"{_AgentDeets.Name} : Disconnected from unifying agent! Reason: {args.Reason} Description: {args.Description}, Exception: {(args.Exception != null ? args.Exception.ToString() : "Not Applicable")}");
                }

                // Cancel our keep alive feature.
                _keepAliveCancelationSource?.Cancel();
                // Cleared so the next registration creates a fresh source.
                _keepAliveCancelationSource = null;

                // Reset our proxy cache.
                _dynamicProxyCache = ImmutableDictionary<string, object>.Empty;

                // We need to unregister from these events or else we just create duplicate registrations when we reconnect.
                _remotePluginManager.PluginPublishedEvent -= OnPluginPublishedEvent;
                _remotePluginManager.PluginLostEvent -= OnPluginLostEvent;

                // From here the Verify checks on the public API fail until the next registration.
                Registered = false;

                // Unsubscribing before Dispose keeps this handler from running again for the same
                // connection.
                if (_rpcToUnifyingAgent != null)
                {
                    _rpcToUnifyingAgent.Disconnected -= OnDisconnected;
                    _rpcToUnifyingAgent.Dispose();
                    _rpcToUnifyingAgent = null;
                }

                // Raised on every disconnect that reaches this point, even when no reconnect
                // follows.
                RpcSystemUnavailableEvent?.Invoke(this, null);

                // Disposal may have started after the IsDisposed check, so no retry is scheduled.
                if (_pluginDisposalCancellationSource.IsCancellationRequested)
                {
                    return;
                }

                // After the 250 ms delay ConnectAndRegister is queued. The continuation runs only
                // if the delay completes, so disposal during the delay drops the retry.
                _Logger?.Info($"Retrying to {nameof(ConnectAndRegister)} in {_retryDelay.TotalMilliseconds} milliseconds");

                // We do not want to wait for the ConnectAndRegister to finish, that is why
                // we do not await it.
                Task.Delay(_retryDelay, _pluginDisposalCancellationSource.Token)
                    .ContinueWith(
                                      antescedent => ConnectAndRegister(),
                                      _pluginDisposalCancellationSource.Token,
                                      TaskContinuationOptions.OnlyOnRanToCompletion,
                                      TaskScheduler.Default);
            }
        }
        #endregion // Connection Lifetime Management

        #region IPluginManagement members
        #region IRemoteManagement
        /// <summary>
        /// Available is raised after each completed handshake and Unavailable on each handled
        /// disconnect.
        /// </summary>
        public event EventHandler? RpcSystemAvailableEvent;
        public event EventHandler? RpcSystemUnavailableEvent;

        /// <summary>
        /// Raised again from the proxy's events, with this client as the sender.
        /// </summary>
        public event EventHandler<PublishedPluginInfo>? RemotePluginPublishedEvent;
        public event EventHandler<PublishedPluginInfo>? RemotePluginLostEvent;

        /// <summary>
        /// Same value as Registered.
        /// </summary>
        public bool RpcSystemAvailable => Registered;

        /// <summary>
        /// Verify.Operation throws InvalidOperationException while the client is not registered.
        /// </summary>
        public ValueTask<bool> IsPluginAvailableAsync(Guid pluginId)
        {
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");
            return _remotePluginManager.IsPluginAvailableAsync(pluginId);
        }

        public ValueTask<bool> IsPluginAvailableAsync(Type interfaceType)
        {
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");
            // The lookup sends the interface's full type name, not the Type itself.
            return _remotePluginManager.IsPluginAvailableByTypeAsync(interfaceType.FullName);
        }

        public ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId)
        {
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");
            return _remotePluginManager.GetPluginInfoAsync(pluginId);
        }

        /// <summary>
        /// The null check runs before the registration check, so a null type fails first.
        /// </summary>
        public ValueTask<List<PublishedPluginInfo>> GetPluginInfoAsync(Type interfaceType)
        {
            Requires.NotNull(interfaceType, nameof(interfaceType));
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");
            return _remotePluginManager.GetPluginInfoByTypeAsync(interfaceType.FullName);
        }
        #endregion // IRemoteManagement

        #region IPluginPublishing
        /// <summary>
        /// Raised again from the peer connection manager's events, with this client as the sender.
        /// </summary>
        public event EventHandler<AgentDeets>? PeerConnectedEvent;
        public event EventHandler<AgentDeets> PeerDisconnectedEvent;
        public event EventHandler<AgentDeets>? PeerConnectFailedEvent;
        public event EventHandler<AgentDeets>? ClientRegisteredEvent;

        private void OnPluginPublishedEvent(object sender, PublishedPluginInfo info)
        {
            RemotePluginPublishedEvent?.Invoke(this, info);
        }

        private void OnPluginLostEvent(object sender, PublishedPluginInfo info)
        {
            RemotePluginLostEvent?.Invoke(this, info);
        }

        /// <summary>
        /// Publishes to the peer connection manager first, then registers with the unifying agent.
        /// A failure in either step is logged and rethrown; if the remote step fails, the local
        /// publish stays.
        /// </summary>
        public async ValueTask PublishPluginAsync(PublishedPluginInfo pluginInfo, object plugin)
        {
            Requires.NotNull(pluginInfo, nameof(pluginInfo));
            Requires.NotNull(plugin, nameof(plugin));
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");
            Verify.Operation(_PeerConnectionMngr != null, "Operation cannot be completed. Peer connection manager null.");

            // Overwrites the caller's object, so the published info always names this agent as the
            // publisher.
            pluginInfo.PublishingAgentInformation = _AgentDeets;

            // Called with the plugin object and the logger before anything is published.
            pluginInfo.ValidateAndRetrieveTypes(plugin, this._Logger);

            try
            {
                _PeerConnectionMngr.PublishPlugin(pluginInfo, plugin);
            }
            catch (Exception ex)
            {
                _Logger?.Error(ex, $"{nameof(PublishPluginAsync)} - Plugin publishing failed.");
                throw;
            }

            try
            {
                // Runs only when the local publish did not throw.
                await _remotePluginManager.RegisterPluginAsync(pluginInfo).ConfigureAwait(false);

                _Logger?.Info($"Plugin registration succeeded for {pluginInfo.PluginId}.");
            }
            catch (Exception ex)
            {
                _Logger?.Error(ex, $"{nameof(PublishPluginAsync)} - Plugin registration failed.");
                throw;
            }
        }

        /// <summary>
        /// Passed straight to the peer connection manager.
        /// </summary>
        public bool IsPeerConnected(AgentDeets peerDeets)
        {
            return _PeerConnectionMngr.IsPeerConnected(peerDeets);
        }

        /// <summary>
        /// Passed on with the caller's token; the manager raises the connect or failure events that
        /// this client forwards.
        /// </summary>
        public void RequestConnectToPeer(AgentDeets peerDeets, CancellationToken cancellationToken)
        {
            _PeerConnectionMngr.RequestConnectToPeer(peerDeets, cancellationToken);
        }

        /// <summary>
        /// Being async, a failed peer check is returned as a faulted task holding
        /// InvalidOperationException rather than thrown at the call.
        /// </summary>
        public async ValueTask<object> GetInterfaceAsync(Type interfaceType, PublishedPluginInfo pluginInfo)
        {
            // The peer is looked up from the agent that published the plugin, not from the
            // interface type.
            Verify.Operation(IsPeerConnected(pluginInfo.PublishingAgentInformation), "Peer is not connected!");

            return _PeerConnectionMngr.RetrieveInterface(interfaceType, pluginInfo);
        }

        /// <summary>
        /// Forwarding handlers, subscribed in the constructor and removed in
        /// DisposePeerConnectionMngr.
        /// </summary>
        private void OnPeerConnected(object sender, AgentDeets peerDeets)
        {
            PeerConnectedEvent?.Invoke(this, peerDeets);
        }

        private void OnPeerDisconnected(object sender, AgentDeets peerDeets)
        {
            PeerDisconnectedEvent?.Invoke(this, peerDeets);
        }

        private void OnPeerConnectFailed(object sender, AgentDeets peerDeets)
        {
            PeerConnectFailedEvent?.Invoke(this, peerDeets);
        }
        #endregion // IPluginPublishing
        #endregion // IPluginManagement members

        #region IDisposableObservable members
        public bool IsDisposed { get; private set; } = false;

        /// <summary>
        /// Tears down under the shared lock: it cancels retries, waits up to 5 s for the current
        /// attempt, stops keep-alive, clears Registered, then disposes the RPC, the peer manager
        /// and the proxy subscriptions.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                lock (_DisposeDisconnectLock)
                {
                    // When called with false, only IsDisposed is set.
                    if (disposing)
                    {
                        // Request cancellation of any connection retries.
                        _pluginDisposalCancellationSource.Cancel();

                        // Wait for the connection and registration task.
                        _connectionAndRegistrationTask?.Wait(5000);

                        // Stops the keep-alive loop started by a successful registration.
                        _keepAliveCancelationSource?.Cancel();
                        _keepAliveCancelationSource = null;

                        // Cleared before the connection objects are released, so the public API is
                        // rejected during teardown.
                        Registered = false;

                        // Unhooks OnDisconnected before disposing the RPC, so teardown does not
                        // schedule a reconnect.
                        DisposeRPCAndStreamProviders();
                        DisposePeerConnectionMngr();
                        DisposeRemotePluginManager();

                        // The dictionary is cleared, and the cancellation source is disposed last,
                        // after everything that uses its token has stopped.
                        _dynamicProxyCache = _dynamicProxyCache.Clear();
                        _pluginDisposalCancellationSource.Dispose();
                    }

                    // Set inside the lock, which OnDisconnected also holds when it checks the
                    // flag.
                    IsDisposed = true;
                }
            }
        }

        /// <summary>
        /// Removes the forwarding handlers from the proxy and drops the reference.
        /// </summary>
        private void DisposeRemotePluginManager()
        {
            if (_remotePluginManager != null)
            {
                _remotePluginManager.PluginPublishedEvent -= OnPluginPublishedEvent;
                _remotePluginManager.PluginLostEvent -= OnPluginLostEvent;
                _remotePluginManager = null;
            }
        }

        /// <summary>
        /// Disposes the RPC connection, then the stream provider unless it is already disposed.
        /// </summary>
        private void DisposeRPCAndStreamProviders()
        {
            if (_rpcToUnifyingAgent != null)
            {
                _rpcToUnifyingAgent.Disconnected -= OnDisconnected;
                _rpcToUnifyingAgent.Dispose();
                _rpcToUnifyingAgent = null;
            }

            if (!_ClientStreamProvider.IsDisposed)
            {
                _ClientStreamProvider.Dispose();
            }
        }

        /// <summary>
        /// Unsubscribes the forwarding handlers, then disposes the peer manager unless it is
        /// already disposed.
        /// </summary>
        private void DisposePeerConnectionMngr()
        {
            if (_PeerConnectionMngr != null)
            {
                _PeerConnectionMngr.PeerConnectedEvent -= OnPeerConnected;
                _PeerConnectionMngr.PeerDisconnectedEvent -= OnPeerDisconnected;
                _PeerConnectionMngr.PeerConnectFailedEvent -= OnPeerConnectFailed;
                if (!_PeerConnectionMngr.IsDisposed)
                {
                    _PeerConnectionMngr.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the full managed teardown, then suppresses finalization of this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion // IDisposableObservable members
    }
}
