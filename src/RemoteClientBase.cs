/*
 * Abstract base for a plugin-manager client that reaches remote plugins over an elevated and an
 * unelevated named pipe. A derived class sets the protected settings properties and then calls
 * Start. Start builds pipe security, transports, a peer connection manager, the plugin management
 * client, a plugin publisher and a dynamic plugin generator, forwards the client's events as this
 * object's own, and starts the client. The query methods forward directly to that client, which is
 * stored in the inherited PluginManagement property. Dispose removes the registration and event
 * wiring and releases what Start created.
 */
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginRegistrations;
using Microsoft;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Security;
using Torritix.Client.Framework.Security;
using System.IO.Pipes;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public abstract class RemoteClientBase<T> : RemoteManagementAccessor, IRemotePluginManager, IDisposableObservable
        where T : IFrameworkPlugin
    {
        /// <summary>
        /// These three are created in Start and released in Dispose, so they are null before Start
        /// and after disposal.
        /// </summary>
        private PeerConnectionManager _PeerConnectionManager;
        private PluginPublisher<T> _PluginPublisher;
        private DynamicPluginGenerator _DynamicPluginGenerator;

        /// <summary>
        /// Called once by Start, after PluginManagementClient is assigned. The result is registered
        /// with PluginManager and unregistered again in Dispose.
        /// </summary>
        protected abstract DynamicPluginGenerator CreateDynamicPluginGenerator();

        protected RemoteClientBase()
        {
        }

        /// <summary>
        /// Logger is the only property Start does not require. The class's own log calls use ?.,
        /// but the value is still passed to the objects Start creates.
        /// </summary>
        protected ILog Logger { get; set; }

        protected IUnifiedAgentConfig UnifiedAgentConfig { get; set; }

        protected IPluginManager PluginManager { get; set; }

        protected IUnifiedAgentSettings UnifiedAgentSettings { get; set; }

        protected IApplicationSettings ApplicationSettings { get; set; }

        protected AgentDeets AgentDeets { get; set; }

        /// <summary>
        /// A typed view of the inherited PluginManagement property. The getter yields null when
        /// that property is unset or holds another type, which makes RpcSystemAvailable false
        /// before Start.
        /// </summary>
        private PluginManagementClient PluginManagementClient
        {
            get { return PluginManagement as PluginManagementClient; }
            set { PluginManagement = value; }
        }

        protected void Start()
        {
            // Every required property is verified before anything is created, so a missing one
            // throws without leaving partial state.
            Verify.Operation(UnifiedAgentConfig != null, "Property RemoteClientBase.UnifiedAgentConfig cannot be null!!");
            Verify.Operation(PluginManager != null, "Property RemoteClientBase.PluginManager cannot be null!!");
            Verify.Operation(UnifiedAgentSettings != null, "Property RemoteClientBase.UnifiedAgentSettings cannot be null!!");
            Verify.Operation(AgentDeets != null, "Property RemoteClientBase.AgentDeets cannot be null!!");
            Verify.Operation(ApplicationSettings != null, "Property RemoteClientBase.ApplicationSettings cannot be null!!");

            // Setup context validation rules for pipe clients - whose mode will either be elevated or unelevated only
            var elevatedValidationContext = new ProcessContext(AgentDeets.Elevated, false);
            // The second flag is true only when RPMVersion compares above 1.0. Version treats
            // missing parts as lower, so "1.1", "1.0.1" and even "1.0.0" give true, while "1.0"
            // gives false, the same as the elevated context.
            var unelevatedValidationContext = new ProcessContext(AgentDeets.Elevated, new Version(AgentDeets.RPMVersion) > new Version("1.0"));

            // Setup authenticode signature verification
            Logger?.Info("RemoteClientBase - Creating process authenticode signature verifier");
            // A single verifier, limited to certificates in the configured certificate store, is
            // shared by both pipes' settings.
            var peAuthenticodeVerifier = new PeAuthenticodeVerifier();
            peAuthenticodeVerifier.Constraints = new TrustedStoreConstraint(
                CertificateStoreFactory.Create(new CertificateStoreSettings(UnifiedAgentSettings.CertificateStoreName)));

            Logger?.Info("RemoteClientBase - Creating elevated pipe security");
            PipeSecurity elevatedPipeSecurity = PipeSecuritySettings.CreateElevatedPipeSecurity();
            PipeSecurity unelevatedPipeSecurity = PipeSecuritySettings.CreateUnelevatedPipeSecurity();

            // The elevated pipe uses the elevated-client rule and the unelevated pipe the
            // untrusted-client rule; they also differ in pipe ACL and validation context.
            var elevatedPipeSecuritySettings = new PipeSecuritySettings(
                signingVerifier: peAuthenticodeVerifier,
                pipeSecurity: elevatedPipeSecurity,
                processValidationRuleType: NamedPipeTransportSecurity.ElevatedClientElevatedServer,
                validationContext: elevatedValidationContext);

            var unelevatedPipeSecuritySettings = new PipeSecuritySettings(
                signingVerifier: peAuthenticodeVerifier,
                pipeSecurity: unelevatedPipeSecurity,
                processValidationRuleType: NamedPipeTransportSecurity.UntrustedClientRequired,
                validationContext: unelevatedValidationContext);

            // GetSettings may yield null, in which case RPC logging defaults to off.
            var logSettings = ApplicationSettings.GetSettings<LogSettings>();

            var pipes = new PipeTransportFactories(logger: Logger,
                                                   elevatedPipeSettings: elevatedPipeSecuritySettings,
                                                   elevatedPipeName: UnifiedAgentSettings.ElevatedPipeName.ToString(),
                                                   unelevatedPipeSettings: unelevatedPipeSecuritySettings,
                                                   unelevatedPipeName: UnifiedAgentSettings.UnelevatedPipeName.ToString(),
                                                   enableRPCLogs: logSettings?.EnableRPCLogs ?? false);

            // The connection manager and the client share the same pipe factories and connection
            // timeout, and the client also receives the manager.
            _PeerConnectionManager = new PeerConnectionManager(Logger, pipes, AgentDeets, UnifiedAgentConfig.ConnectionTimeout);
            PluginManagementClient = new PluginManagementClient(AgentDeets, pipes, _PeerConnectionManager,
                                                                UnifiedAgentConfig.ConnectionTimeout, Logger);

            // Registrations are read from the local-machine registry under DTHRegistryPath.
            IRPMRegistrations rpmRegistrations = new RPMRegistrations(RegistryWrapper.LocalMachine, UnifiedAgentSettings.DTHRegistryPath, Logger);

            // The publisher takes the already-built client, so the order of these constructions
            // matters.
            _PluginPublisher = new PluginPublisher<T>(AgentDeets, UnifiedAgentConfig, PluginManager, PluginManagementClient,
                ApplicationSettings, rpmRegistrations, AgentDeets.Elevated, Logger);

            // Runs only after PluginManagementClient has been assigned, so an override can read
            // PluginManagement, for example to pass it to a DynamicAgentPluginGenerator.
            _DynamicPluginGenerator = CreateDynamicPluginGenerator();
            PluginManager.RegisterDynamicPluginResolver(_DynamicPluginGenerator);

            // Finally, connect forwarding events
            PluginManagementClient.RemotePluginPublishedEvent += OnPluginPublishedEvent;
            // These subscriptions come before PluginManagementClient.Start, so events raised while
            // it starts are already forwarded.
            PluginManagementClient.RemotePluginLostEvent += OnPluginLostEvent;
            PluginManagementClient.RpcSystemAvailableEvent += OnRpcSystemAvailableEvent;
            PluginManagementClient.RpcSystemUnavailableEvent += OnRpcSystemUnavailableEvent;
            PluginManagementClient.PeerConnectedEvent += OnPeerConnectedEvent;
            PluginManagementClient.PeerDisconnectedEvent += OnPeerDisconnectedEvent;

            // We are ready for client activity
            PluginManagementClient.Start();
        }

        /// <summary>
        /// Is false before Start, after Dispose nulls the client, and whenever the client is not
        /// registered.
        /// </summary>
        public bool RpcSystemAvailable => PluginManagementClient != null && PluginManagementClient.Registered;

        public event EventHandler RpcSystemAvailableEvent;

        public event EventHandler RpcSystemUnavailableEvent;

        public event EventHandler<PublishedPluginInfo> RemotePluginPublishedEvent;

        public event EventHandler<PublishedPluginInfo> RemotePluginLostEvent;

        public event EventHandler<AgentDeets> PeerConnectedEvent;

        public event EventHandler<AgentDeets> PeerDisconnectedEvent;

        /// <summary>
        /// Each handler here re-raises the client's event with this object as sender; ?.Invoke
        /// skips the call when nobody is subscribed.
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

        /// <summary>
        /// These forwarders need Start to have run and Dispose not yet; otherwise
        /// PluginManagementClient is null and the call throws.
        /// </summary>
        public ValueTask<object> GetInterfaceAsync(Type interfaceType, PublishedPluginInfo pluginInfo)
        {
            return PluginManagementClient.GetInterfaceAsync(interfaceType, pluginInfo);
        }

        public ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId)
        {
            return PluginManagementClient.GetPluginInfoAsync(pluginId);
        }

        public ValueTask<List<PublishedPluginInfo>> GetPluginInfoAsync(Type interfaceType)
        {
            return PluginManagementClient.GetPluginInfoAsync(interfaceType);
        }

        public ValueTask<bool> IsPluginAvailableAsync(Guid pluginId)
        {
            return PluginManagementClient.IsPluginAvailableAsync(pluginId);
        }

        public ValueTask<bool> IsPluginAvailableAsync(Type interfaceType)
        {
            return PluginManagementClient.IsPluginAvailableAsync(interfaceType);
        }

        public bool IsPeerConnected(AgentDeets peerDeets)
        {
            return PluginManagementClient.IsPeerConnected(peerDeets);
        }

        public void RequestConnectToPeer(AgentDeets peerDeets, CancellationToken cancellationToken)
        {
            PluginManagementClient.RequestConnectToPeer(peerDeets, cancellationToken);
        }
        #region IDisposableObservable

        /// <summary>
        /// Has object been disposed
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Dispose this object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // A repeated call returns here, so Dispose runs its cleanup at most once.
            if (IsDisposed)
                return;

            if (disposing)
            {
                // Reverses the resolver registration made in Start before the client is torn down.
                PluginManager?.UnregisterDynamicPluginResolver(_DynamicPluginGenerator);

                if (PluginManagementClient != null)
                {
                    // Handlers are detached before the client is disposed, so it cannot call back
                    // into this object during or after disposal.
                    PluginManagementClient.RemotePluginPublishedEvent -= OnPluginPublishedEvent;
                    PluginManagementClient.RemotePluginLostEvent -= OnPluginLostEvent;
                    PluginManagementClient.RpcSystemAvailableEvent -= OnRpcSystemAvailableEvent;
                    PluginManagementClient.RpcSystemUnavailableEvent -= OnRpcSystemUnavailableEvent;
                    PluginManagementClient.PeerConnectedEvent -= OnPeerConnectedEvent;
                    PluginManagementClient.PeerDisconnectedEvent -= OnPeerDisconnectedEvent;
                    PluginManagementClient.Dispose();
                    // This assignment writes through to the inherited PluginManagement, so
                    // RpcSystemAvailable reports false from here on.
                    PluginManagementClient = null;
                }

                if (_PeerConnectionManager != null)
                {
                    // The manager is released after the client that was given it.
                    if (!_PeerConnectionManager.IsDisposed)
                    {
                        _PeerConnectionManager.Dispose();
                    }
                    _PeerConnectionManager = null;
                }


                if (_PluginPublisher != null)
                {
                    _PluginPublisher.Dispose();
                    _PluginPublisher = null;
                }
            }

            // This flag is set even when disposing is false, in which case no managed objects are
            // released.
            IsDisposed = true;
        }

        /// <summary>
        /// Dispose this object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposableObservable
    }
}
