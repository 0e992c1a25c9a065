/*
 * Sets up and tears down a remote plugin manager that talks to other agent processes over named
 * pipes. Start checks the properties a subclass must set. It then builds elevated and unelevated
 * pipe security that share one Authenticode verifier, and creates the peer connection manager, the
 * plugin management client and the publisher. Next it registers the subclass's dynamic plugin
 * generator with the plugin manager, hooks the client's events and starts the client. The public
 * IRemotePluginManager members forward to that client, and its events are re-raised with this
 * object as sender. Dispose undoes these steps, and Start must run before any forwarding call.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;
using Torritix.RPC.Transport.Security;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public abstract class RemoteClientBase : RemoteManagementAccessor, IRemotePluginManager, IDisposableObservable, IDisposable
    {
        /// <summary>
        /// Created in Start and released and cleared in Dispose.
        /// </summary>
        private PeerConnectionManager _PeerConnectionManager;
        private PluginPublisher _PluginPublisher;
        private DynamicPluginGenerator _DynamicPluginGenerator;

        #region Properties

        /// <summary>
        /// Called once by Start; the returned generator is registered as a dynamic plugin resolver
        /// and unregistered again in Dispose.
        /// </summary>
        protected abstract DynamicPluginGenerator CreateDynamicPluginGenerator();
        /// <summary>
        /// Optional: every use goes through a null-conditional call, so a null logger just skips
        /// logging.
        /// </summary>
        protected ILog Logger { get; set; }
        /// <summary>
        /// This and the three properties below must be set before Start, which throws if any of
        /// them is null.
        /// </summary>
        protected IUnifiedAgentConfig UnifiedAgentConfig { get; set; }
        protected IPluginManager PluginManager { get; set; }
        protected IUnifiedAgentSettings UnifiedAgentSettings { get; set; }
        protected AgentDeets AgentDeets { get; set; }

        #endregion

        /// <summary>
        /// Leaves every property unset; a subclass fills them in and then calls Start.
        /// </summary>
        public RemoteClientBase()
        { }

        /// <summary>
        /// Views the inherited PluginManagement as the concrete client; because of the "as" cast it
        /// reads null when nothing, or a different type, is stored there.
        /// </summary>
        private PluginManagementClient PluginManagementClient
        {
            get => PluginManagement as PluginManagementClient;
            set => PluginManagement = value;
        }

        #region Lifecycle

        /// <summary>
        /// Verify.Operation throws InvalidOperationException on a false condition, so a missing
        /// dependency fails here before any pipe object is built.
        /// </summary>
        protected void Start()
        {
            Verify.Operation(UnifiedAgentConfig != null, $"Property {nameof(RemoteClientBase)}.{nameof(UnifiedAgentConfig)} cannot be null!!");
            Verify.Operation(PluginManager != null, $"Property {nameof(RemoteClientBase)}.{nameof(PluginManager)} cannot be null!!");
            Verify.Operation(UnifiedAgentSettings != null, $"Property {nameof(RemoteClientBase)}.{nameof(UnifiedAgentSettings)} cannot be null!!");
            Verify.Operation(AgentDeets != null, $"Property {nameof(RemoteClientBase)}.{nameof(AgentDeets)} cannot be null!!");

            // Both contexts take the agent's elevation flag; the second argument is fixed to false
            // for the elevated one.
            ProcessContext elevatedProcessContext = new ProcessContext(AgentDeets.Elevated, false);
            // The second argument is true only when RPMVersion compares above 1.0: "1.1" gives
            // true and "1.0" gives false. A null or unparsable RPMVersion makes the Version
            // constructor throw.
            ProcessContext unelevatedProcessContext = new ProcessContext(AgentDeets.Elevated, (new System.Version(AgentDeets.RPMVersion) > new System.Version(1, 0)));

            Logger?.Info("RemoteClientBase - Creating process authenticode signature verifier");
            // A single verifier, limited to certificates from the store named in the settings, is
            // shared by both pipe configurations.
            PeAuthenticodeVerifier peAuthenticodeVerifier = new PeAuthenticodeVerifier
            {
                Constraints = new TrustedStoreConstraint(CertificateStoreFactory.Create(new CertificateStoreSettings(UnifiedAgentSettings.CertificateStoreName)))
            };

            Logger?.Info("RemoteClientBase - Creating elevated pipe security");
            PipeSecurity elevatedPipeSecurity = PipeSecuritySettings.CreateElevatedPipeSecurity();
            PipeSecurity unelevatedPipeSecurity = PipeSecuritySettings.CreateUnelevatedPipeSecurity();
            // The elevated and unelevated settings differ only in pipe security and process
            // context; both require an untrusted-client transport and the same signature check.
            PipeSecuritySettings elevatedPipeSecuritySettings = new PipeSecuritySettings(fileSigningVerifier: peAuthenticodeVerifier,
                                                                                         pipeSecurity: elevatedPipeSecurity,
                                                                                         transportSecurity: NamedPipeTransportSecurity.UntrustedClientRequired,
                                                                                         processContext: elevatedProcessContext
            );
            PipeSecuritySettings unelevatedPipeSecuritySettings = new PipeSecuritySettings(fileSigningVerifier: peAuthenticodeVerifier,
                                                                                           pipeSecurity: unelevatedPipeSecurity,
                                                                                           transportSecurity: NamedPipeTransportSecurity.UntrustedClientRequired,
                                                                                           processContext: unelevatedProcessContext
            );
            // Pairs each security setting with its pipe name, so the peer manager and the client
            // below open pipes through the same factories.
            PipeTransportFactories transportFactories = new PipeTransportFactories(Logger,
                                                                                   elevatedPipeSecuritySettings,
                                                                                   UnifiedAgentSettings.ElevatedPipeName.ToString(),
                                                                                   unelevatedPipeSecuritySettings,
                                                                                   UnifiedAgentSettings.UnelevatedPipeName.ToString());
            // Shares the transport factories and connection timeout with the client created next,
            // which receives this manager.
            _PeerConnectionManager = new PeerConnectionManager(Logger, transportFactories, AgentDeets, UnifiedAgentConfig.ConnectionTimeout);
            // The setter stores the client in the inherited PluginManagement, which is where the
            // private getter reads it back.
            PluginManagementClient = new PluginManagementClient(AgentDeets,
                                                                transportFactories,
                                                                _PeerConnectionManager,
                                                                UnifiedAgentConfig.ConnectionTimeout,
                                                                Logger);
            // Needs the client, so it has to be created after it.
            _PluginPublisher = new PluginPublisher(UnifiedAgentConfig,
                                                   PluginManager,
                                                   PluginManagementClient,
                                                   AgentDeets.Elevated,
                                                   Logger);

            _DynamicPluginGenerator = CreateDynamicPluginGenerator();
            // From here the plugin manager can resolve plugins through the subclass's generator.
            PluginManager.RegisterDynamicPluginResolver(_DynamicPluginGenerator);

            // All six handlers are attached before the client is started, so it has listeners from
            // the moment it runs.
            PluginManagementClient.RemotePluginPublishedEvent += OnPluginPublishedEvent;
            PluginManagementClient.RemotePluginLostEvent += OnPluginLostEvent;

            PluginManagementClient.RpcSystemAvailableEvent += OnRpcSystemAvailableEvent;
            PluginManagementClient.RpcSystemUnavailableEvent += OnRpcSystemUnavailableEvent;

            PluginManagementClient.PeerConnectedEvent += OnPeerConnectedEvent;
            PluginManagementClient.PeerDisconnectedEvent += OnPeerDisconnectedEvent;

            PluginManagementClient.Start();
        }

        #endregion

        #region IRemotePluginManager implementation

        /// <summary>
        /// False before Start and after Dispose, because the client is then null.
        /// </summary>
        public bool RpcSystemAvailable => PluginManagementClient?.Registered ?? false;

        /// <summary>
        /// Raised with this object as sender, relaying the client's events of the same name.
        /// </summary>
        public event EventHandler RpcSystemAvailableEvent;
        public event EventHandler RpcSystemUnavailableEvent;
        public event EventHandler<PublishedPluginInfo> RemotePluginPublishedEvent;
        public event EventHandler<PublishedPluginInfo> RemotePluginLostEvent;

        public event EventHandler<AgentDeets> PeerConnectedEvent;
        public event EventHandler<AgentDeets> PeerDisconnectedEvent;

        /// <summary>
        /// Get the interface to the best published plugin based on interface type and pluginInfoFilter (which are both required.)
        /// </summary>
        /// <param name="interfaceType">Generic type of the object to search for.</param>
        /// <param name="pluginInfo"> PluginInfo object based on load parameters.</param>
        public ValueTask<object> GetInterfaceAsync(Type interfaceType, PublishedPluginInfo pluginInfo)
        {
            // Like every forwarding member below, this needs Start to have run; before that or
            // after Dispose the client is null and the call throws NullReferenceException.
            return PluginManagementClient.GetInterfaceAsync(interfaceType, pluginInfo);
        }

        /// <summary>
        /// Gets the specific remote plugin based on the pluginId.
        /// </summary>
        /// <param name="pluginId">The unique identifier for the plugin interface.</param>
        /// <returns>PublishedPluginInfo object.</returns>
        public ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId)
        {
            return PluginManagementClient.GetPluginInfoAsync(pluginId);
        }

        /// <summary>
        /// Gets the list of remote plugins based on interface type.
        /// </summary>
        /// <param name="interfaceType">The generic interface type.</param>
        /// <returns>List of PublishedPluginInfo</returns>
        public ValueTask<List<PublishedPluginInfo>> GetPluginInfoAsync(Type interfaceType)
        {
            return PluginManagementClient.GetPluginInfoAsync(interfaceType);
        }

        /// <summary>
        /// Checks the availability of a plugin based on GUID.
        /// </summary>
        /// <param name="pluginId">The unique identifier for the plugin interface.</param>
        /// <returns>true if the plugin is available, false if it is not</returns>
        public ValueTask<bool> IsPluginAvailableAsync(Guid pluginId)
        {
            return PluginManagementClient.IsPluginAvailableAsync(pluginId);
        }

        /// <summary>
        /// Checks the availability of a plugin based on type.
        /// </summary>
        /// <param name="interfaceType">Generic type to search for.</param>
        /// <returns>true if any plugin of this type is available, false if not</returns>
        public ValueTask<bool> IsPluginAvailableAsync(Type interfaceType)
        {
            return PluginManagementClient.IsPluginAvailableAsync(interfaceType);
        }

        /// <summary>
        /// Forwards directly to the client without any checks of its own.
        /// </summary>
        public bool IsPeerConnected(AgentDeets peerDeets)
        {
            return PluginManagementClient.IsPeerConnected(peerDeets);
        }

        /// <summary>
        /// Passes the cancellation token through; this method returns nothing, so results arrive
        /// through the peer events.
        /// </summary>
        public void RequestConnectToPeer(AgentDeets peerDeets, CancellationToken cancellationToken)
        {
            PluginManagementClient.RequestConnectToPeer(peerDeets, cancellationToken);
        }

        #endregion

        /// <summary>
        /// Each relay handler below swaps the client's sender for this object, so subscribers only
        /// ever see the remote plugin manager.
        /// </summary>
        private void OnPluginPublishedEvent(object sender, PublishedPluginInfo info)
        {
            RemotePluginPublishedEvent?.Invoke(this, info);
        }

        private void OnPluginLostEvent(object sender, PublishedPluginInfo info)
        {
            RemotePluginLostEvent?.Invoke(this, info);
        }


        private void OnRpcSystemAvailableEvent(object sender, EventArgs e)
        {
            RpcSystemAvailableEvent?.Invoke(this, e);
        }

        private void OnRpcSystemUnavailableEvent(object sender, EventArgs e)
        {
            RpcSystemUnavailableEvent?.Invoke(this, e);
        }


        private void OnPeerConnectedEvent(object sender, AgentDeets peerDeets)
        {
            PeerConnectedEvent?.Invoke(this, peerDeets);
        }

        private void OnPeerDisconnectedEvent(object sender, AgentDeets peerDeets)
        {
            PeerDisconnectedEvent?.Invoke(this, peerDeets);
        }

        #region Dispose

        /// <summary>
        /// Set once Dispose(bool) has run, after which further calls do nothing.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// With disposing false only the flag is set; managed objects are released only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                /*
                 * dispose code based on IDisposableObservable
                 */
                if (disposing)
                {
                    // Unregisters the resolver first, so the plugin manager stops asking a
                    // generator whose client is about to go away.
                    PluginManager?.UnregisterDynamicPluginResolver(_DynamicPluginGenerator);

                    // Handlers are detached before the client is disposed so that none of this
                    // object's events fire from a client being torn down; clearing the property
                    // afterwards makes RpcSystemAvailable report false.
                    if (PluginManagementClient != null)
                    {
                        PluginManagementClient.RemotePluginPublishedEvent -= OnPluginPublishedEvent;
                        PluginManagementClient.RemotePluginLostEvent -= OnPluginLostEvent;

                        PluginManagementClient.RpcSystemAvailableEvent -= OnRpcSystemAvailableEvent;
                        PluginManagementClient.RpcSystemUnavailableEvent -= OnRpcSystemUnavailableEvent;

                        PluginManagementClient.PeerConnectedEvent -= OnPeerConnectedEvent;
                        PluginManagementClient.PeerDisconnectedEvent -= OnPeerDisconnectedEvent;

                        PluginManagementClient.Dispose();
                        PluginManagementClient = null;
                    }

                    if (_PeerConnectionManager != null)
                    {
                        // Disposed only if it isn't already disposed, then the reference is
                        // dropped either way.
                        if (!_PeerConnectionManager.IsDisposed)
                        {
                            _PeerConnectionManager.Dispose();
                        }
                        _PeerConnectionManager = null;
                    }

                    // Released last; it was built on the client disposed above.
                    _PluginPublisher?.Dispose();
                    _PluginPublisher = null;
                }

                IsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Disposal already happened here, so a finalizer run is not needed.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
