/*
 * Wraps one duplex stream in a JSON-RPC connection to a peer agent and runs a two-way registration
 * handshake over it. Each side exposes itself as IPeerManagement and calls the other side's
 * RegisterSubAgentAsync with its own details. The manager checks the incoming registration, and
 * once our outgoing call also finishes it marks the link published. Local plugins are added as
 * extra RPC targets, and remote plugins are reached through proxies cached by name prefix. A
 * disconnect reports back to the manager, which removes and disposes the instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    internal class PeerInstance : IPeerManagement, Microsoft.IDisposableObservable, IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ILog _Logger;

        private readonly PeerConnectionManager _PeerConnectionManager;
        private readonly JsonRpc _Rpc;
        private Stream _stream;
        /// <summary>
        /// Proxy to the remote side's IPeerManagement; both the target and the proxy use the same
        /// "IPeerManagement:" prefix, so calls land on the matching method on the other end.
        /// </summary>
        private IPeerManagement _peerInterface;
        /// <summary>
        /// Set by StartListening and waited on by the background task that RegisterSubAgentAsync
        /// starts.
        /// </summary>
        private Task _registrationTask;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _interfacePublishingLock = new object();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _DisposeDisconnectLock = new object();
        /// <summary>
        /// Keyed by the name prefix from GenNameTransform; the dictionary is replaced rather than
        /// changed.
        /// </summary>
        private ImmutableDictionary<string, object> _DynamicProxyCache = ImmutableDictionary<string, object>.Empty;

        public PeerInstance(ILog logger, Stream stream, PeerConnectionManager peerConnectionManager)
        {
            Microsoft.Requires.NotNull(logger, nameof(logger));
            Microsoft.Requires.NotNull(stream, nameof(stream));
            Microsoft.Requires.NotNull(peerConnectionManager, nameof(peerConnectionManager));
            _stream = stream;
            _Logger = logger;
            _PeerConnectionManager = peerConnectionManager;
            _Rpc = JsonRpcFactories.CreatePeerRpc(stream, _Logger);
            // Subscribed before listening starts, so any disconnect reaches the manager through
            // OnDisconnected.
            _Rpc.Disconnected += OnDisconnected;
            _Rpc.AddLocalRpcTarget<IPeerManagement>(this,
                new JsonRpcTargetOptions()
                {
                    EventNameTransform = CommonMethodNameTransforms.Prepend("IPeerManagement:"),
                    MethodNameTransform = CommonMethodNameTransforms.Prepend("IPeerManagement:")
                });
            _peerInterface = _Rpc.Attach<IPeerManagement>(new JsonRpcProxyOptions()
            {
                 EventNameTransform = CommonMethodNameTransforms.Prepend("IPeerManagement:"),
                MethodNameTransform = CommonMethodNameTransforms.Prepend("IPeerManagement:")
            });
        }
        /// <summary>
        /// The "B" format yields a braced GUID, used only to tell instances apart in logs.
        /// </summary>
        public string InstanceId { get; private set; } = Guid.NewGuid().ToString("B");
        public AgentDeets PeerAgentDeets { get; private set; }
        public bool IsPublished { get; set; }


        /// <summary>
        /// Must be called only after the manager has added this instance to its list. Listening
        /// starts before our own registration is sent, so the remote's registration call can be
        /// handled while ours is in flight.
        /// </summary>
        public void StartListening()
        {
            _Rpc.StartListening();
            _registrationTask = SendRegistrationInformationAsync();
        }

        /// <summary>
            ///     Only the PeerConnectionManager that created this PeerInstance and the
            ///     Agent we are pairing with should ever call this method on this PeerInstance
            /// </summary>
            /// <param name="peerDeets"></param>
            /// <returns></returns>
        public Task RegisterSubAgentAsync(AgentDeets peerDeets)
        {
            Microsoft.Requires.NotEmpty(peerDeets.Id, "Id");
            Microsoft.Requires.NotNullOrEmpty(peerDeets.Name, nameof(peerDeets.Name));
            // A mismatch is only logged; the newly received details replace the earlier ones.
            if (PeerAgentDeets != null && peerDeets != PeerAgentDeets)
            {
                _Logger.Error(
                    "PeerInstance Id: "+InstanceId+" : SubAgent peer registration did not match expected. Using the received one.");
            }

            PeerAgentDeets = peerDeets;
            if (_PeerConnectionManager.PeerRegistered(this))
            {
                // no need to await this - wait for our own registration in the background so the peer
                // can be set to published, or close the connection if that fails
                Task.Run(() =>
                {
                    try
                    {
                        // Blocks a thread-pool thread until our outgoing registration finishes. If
                        // it failed, that task has already disposed _Rpc and the link has left the
                        // manager's list, so the manager does not report it.
                        _registrationTask.Wait();
                        _registrationTask = null;
                        _Logger.Verbose("PeerInstance Id: " + InstanceId+" : Full registration completed!");
                        _PeerConnectionManager.RegistrationToPeerComplete(this);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error($"PeerInstance Id: {InstanceId} : Failed registration!!! Ex: {ex}");
                        // Disposing the RPC raises Disconnected, which routes through
                        // OnDisconnected to the manager's cleanup.
                        _Rpc.Dispose();
                    }
                }).Forget();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Catches every exception, so the task itself always completes normally. A failed or
        /// denied registration appears instead as a disposed RPC, which also triggers the
        /// disconnect path.
        /// </summary>
        private async Task SendRegistrationInformationAsync()
        {
            try
            {
                await _peerInterface.RegisterSubAgentAsync(_PeerConnectionManager.OurAgentDeets);
            }
            catch (SimultaneousConnectionException e)
            {
                _Logger.Info("PeerInstance Id: "+InstanceId+" : Registration denied due to simultaneous connection to \"" + e.ThrowingPeer.Name + "\". Closing connection.");
                _Rpc.Dispose();
            }
            catch (Exception ex)
            {
                _Logger.Warning(ex, "PeerInstance Id: "+InstanceId+" : Unexpected exception while trying to complete registration! Closing Connection!");
                _Rpc.Dispose();
            }
        }

        /// <summary>
        /// Every disconnect reason ends in ClientDisconnected; the reason only chooses the log
        /// level, with expected reasons logged as info and others as a warning including any
        /// exception.
        /// </summary>
        private void OnDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
        {
            if (args.Reason == DisconnectedReason.LocallyDisposed ||
                args.Reason == DisconnectedReason.RemotePartyTerminated)
            {
                _Logger.Info(
                    $"PeerInstance Id: {InstanceId} : RPC has disconnected! Reason: {args.Reason} Description: {args.Description}");
            }
            else
            {
                _Logger.Warning(
                    $"PeerInstance Id: {InstanceId} : RPC has disconnected! Reason: {args.Reason} Description: {args.Description}, Exception: {(args.Exception != null ? args.Exception.ToString() : "Not Applicable")}");
            }

            _PeerConnectionManager.ClientDisconnected(this);
        }

        /// <summary>
        /// Adds one RPC target per interface in the value list. Each uses the prefix derived from
        /// the key type, so the remote proxy must be built with the same prefix.
        /// </summary>
        public void PublishInterface(KeyValuePair<Type, List<Type>> exposedType, object plugin, PublishedPluginInfo pluginInfo)
        {
            lock (_interfacePublishingLock)
            {
                // Now we need to match up each plugin only to the appropriate exposed type(s)
                foreach (Type interfaceType in exposedType.Value)
                {
                    _Rpc.AddLocalRpcTarget(interfaceType, plugin,
                        new JsonRpcTargetOptions()
                        {
                            EventNameTransform = CommonMethodNameTransforms.Prepend(pluginInfo.GenNameTransform(exposedType.Key)),
                            MethodNameTransform = CommonMethodNameTransforms.Prepend(pluginInfo.GenNameTransform(exposedType.Key))
                        });
                }
            }
        }

        /// <summary>
        /// Throws for non-interface types. The cache lookup and insert share one lock, so
        /// concurrent callers with the same prefix receive the same proxy object.
        /// </summary>
        public object RetrieveInterface(Type interfaceType, PublishedPluginInfo pluginInfo)
        {
            if (interfaceType.IsInterface)
            {
                object proxy;
                lock (_interfacePublishingLock)
                {
                    proxy = null;
                    _DynamicProxyCache.TryGetValue(pluginInfo.GenNameTransform(interfaceType), out proxy);
                    if (proxy == null)
                    {
                        proxy =
                            _Rpc.Attach(interfaceType,
                                new JsonRpcProxyOptions()
                                {
                                    EventNameTransform = CommonMethodNameTransforms.Prepend(pluginInfo.GenNameTransform(interfaceType)),
                                    MethodNameTransform = CommonMethodNameTransforms.Prepend(pluginInfo.GenNameTransform(interfaceType))
                                });
                        _DynamicProxyCache = _DynamicProxyCache.Add(pluginInfo.GenNameTransform(interfaceType), proxy);
                    }
                }
                return proxy;
            }
            else
            {
                throw new DynamicInterfaceProxyException(interfaceType.Name, pluginInfo.PluginId,
                    $"PeerInstance Id: {InstanceId} : Type {interfaceType} is not an Interface.");
            }
        }
        #region IDisposable methods

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Clears IsPublished so FindActiveInstance no longer returns this link. It unsubscribes
        /// from Disconnected before disposing the RPC, so disposing does not call
        /// ClientDisconnected; callers that dispose directly must handle the manager's list
        /// themselves. The stream is closed after the RPC.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // It's ok for more than one thread to dispose this at the same time, without the lock it's not very likely anyway
            // but there is a risk they get into _Rpc at same time
            lock (_DisposeDisconnectLock)
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        IsPublished = false;
                        _Rpc.Disconnected -= OnDisconnected;
                        if (!_Rpc.IsDisposed)
                        {
                            _Rpc.Dispose();
                        }

                        _DynamicProxyCache = ImmutableDictionary<string, object>.Empty;
                        _stream.Dispose();
                        _stream = null;
                    }

                    IsDisposed = true;
                }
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
