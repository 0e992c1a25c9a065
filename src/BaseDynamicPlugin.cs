/*
 * Hosts a plugin whose real implementation sits behind a remote plugin manager, and drives its
 * connection with a Stateless state machine that runs on its own background thread. Callbacks,
 * timers and background tasks put triggers into a locked queue and signal an event; the loop
 * thread takes them out one at a time, so Fire is only ever called from that thread. The states
 * locate the remote manager and connect to the publishing peer. They then use reflection to fill
 * the derived plugin's proxy fields and to hook each proxy's events to forwarding methods named
 * Interface_Event. OnStartPlugin must run first and blocks until a state reports startup progress
 * or a configured timeout passes; OnStopPlugin or Dispose stop the loop.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginConditions;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft.VisualStudio.Threading;
using Microsoft;
using Stateless;
using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Derived plugins declare private fields for their remote interfaces and private
    /// Interface_Event forwarding methods; this base class fills the fields and hooks the methods
    /// once the peer is connected. It also implements the condition notification interface itself,
    /// answering from its own state until a remote proxy for that interface has been wired.
    /// </summary>
    public abstract class BaseDynamicPlugin : IFrameworkPluginConditionNotification, IDisposable
    {
        /// <summary>
        /// Delay before MissingIRemotePluginManager queues a Restart;
        /// MissingIRemotePluginManagerEntry turns the 30 seconds into 30000 ms.
        /// </summary>
        internal const int MissingIPluginManagementRetrySeconds = 30;
        /// <summary>
        /// Supplied by the host to build the logger. It receives the plugin Guid in N format,
        /// upper-cased, or DefaultLogId when the class carries no PluginAttribute.
        /// </summary>
        public delegate ILog CreateLog(string logId);
        private const string DefaultLogId = "DYNPL";
        private const string GraphFileName = "DynamicAgentPluginGraph.dot";
        /// <summary>
        /// Used only by Initialize, to find the remote manager by type.
        /// </summary>
        private readonly IPluginManager _PluginManager;
        private readonly string _ApiVersion;
        private readonly string _FileVersion;
        private readonly ILog _Log;
        private readonly string _PluginDescription;
        private readonly Guid _PluginId;
        private readonly string _PluginName;
        /// <summary>
        /// One-shot timer (AutoReset is false), so each Start queues a single Restart.
        /// </summary>
        private readonly System.Timers.Timer _RestartTriggerTimer;

        /// <summary>
        /// Fired only from StateMachineMain's thread; everything else reaches it through
        /// QueueTrigger.
        /// </summary>
        private readonly StateMachine<DynamicPluginStateMachineDefinitions.DynamicPluginStates,
            DynamicPluginStateMachineDefinitions.Triggers> _StateMachine;

        /// <summary>
        /// Starts signalled, so the loop's first WaitOne passes at once. Each QueueTrigger and each
        /// OnStopPlugin sets it to wake the loop.
        /// </summary>
        private readonly AutoResetEvent _StateMachineTrigger;
        /// <summary>
        /// Starts unsignalled and is set by SetOnStartPluginTrigger to release the wait in
        /// OnStartPlugin.
        /// </summary>
        private readonly AutoResetEvent _OnStartPluginTrigger;
        /// <summary>
        /// Shared by the loop thread, timer callbacks, pool tasks and manager events; every access
        /// locks on the queue itself.
        /// </summary>
        private readonly Queue<DynamicPluginStateMachineDefinitions.Triggers>
            _StateMachineTriggerQueue;
        private bool _Disposed;
        /// <summary>
        /// Read by the loop thread on every pass; once it is true, the loop exits after the trigger
        /// it is currently handling.
        /// </summary>
        private bool _PluginStopped;
        /// <summary>
        /// Starts true and is cleared only by RunningOnEntry, so calls are refused and the
        /// condition is reported unavailable until the first Running state.
        /// PeerConnectionLostOnEntry sets it again.
        /// </summary>
        private bool _PluginUnavailable = true;
        /// <summary>
        /// Replaced on entry to ConnectToPeer and to WireDynamicProxyToPlugin, and cancelled on
        /// exit from them, so each background task belongs to one stay in its state.
        /// </summary>
        private CancellationTokenSource _SetupRpCancellationTokenSource;
        private Thread _StateMachineThread;
        /// <summary>
        /// OnStartPlugin reads WaitTimeForDynamicPluginStart from this field; nothing in this class
        /// assigns it.
        /// </summary>
        protected IUnifiedAgentConfig _UnifiedAgentConfig;
        protected string _AgentDataDirectory;

        /// <summary>
        /// Looked up through nameof in WireDynamicProxyToPluginOnEntry, so a rename stays in step,
        /// but it must remain a private instance field declared in this class.
        /// </summary>
        private IFrameworkPluginConditionNotification _IFrameworkPluginConditionNotification;

        /// <summary>
        /// Reset to false at the start of each ConnectToPeer attempt, and set to true by
        /// WireUpEvent once the condition event is hooked to a remote proxy. CurrentConditionAsync
        /// uses it to choose between the proxy's answer and its own.
        /// </summary>
        private bool _WiredUpIFrameworkPluginConditionNotification;

        /// <summary>
        /// Reads the plugin's identity from PluginAttribute and DescriptorAttribute on the concrete
        /// type (inherited attributes count), builds the logger and configures every state. The
        /// loop thread is not started here but in OnStartPlugin.
        /// </summary>
        protected BaseDynamicPlugin(IPluginManager pluginManager, string agentDataDirectory, CreateLog createLogMethod,
            string fileVersion = "Not Set")
        {
            // Requires throws for a null manager, or for a null or empty directory, before any
            // field is set.
            Requires.NotNull(pluginManager, nameof(pluginManager));
            Requires.NotNullOrEmpty(agentDataDirectory, nameof(agentDataDirectory));

            _IFrameworkPluginConditionNotification = null;
            _PluginManager = pluginManager;
            _FileVersion = fileVersion;
            _AgentDataDirectory = agentDataDirectory;

            _RestartTriggerTimer = new System.Timers.Timer {AutoReset = false};
            _RestartTriggerTimer.Elapsed += OnRestartTriggerEvent;

            _OnStartPluginTrigger = new AutoResetEvent(false);
            _StateMachineTrigger = new AutoResetEvent(true);
            _StateMachineTriggerQueue = new Queue<DynamicPluginStateMachineDefinitions.Triggers>();
            _StateMachine = new StateMachine<DynamicPluginStateMachineDefinitions.DynamicPluginStates,
                DynamicPluginStateMachineDefinitions.Triggers>(DynamicPluginStateMachineDefinitions.DynamicPluginStates
                .Start);
            // Without this handler Stateless throws for a trigger the current state does not
            // permit. Here such triggers are only logged, for example PeerDisconnected arriving
            // while in ConnectToPeer.
            _StateMachine.OnUnhandledTrigger(UnhandledTriggerAction);

            var att = (PluginAttribute)Attribute.GetCustomAttribute(GetType(), typeof(PluginAttribute), true);
            if (att != null)
            {
                _PluginName = att.Name;
                _ApiVersion = att.Version;
                // A PluginAttribute whose Id is not a Guid stops construction with a
                // FormatException.
                if (!Guid.TryParse(att.Id, out _PluginId))
                {
                    throw new FormatException("PluginAttribute Id attribute is not a valid Guid");
                }

                // The N format gives 32 hex digits with no hyphens, upper-cased with the invariant
                // culture so the log id does not change with the locale.
                _Log = createLogMethod(_PluginId.ToString("N").ToUpper(CultureInfo.InvariantCulture));
            }
            else
            {
                // Without a PluginAttribute, the name, the API version and the Id keep their
                // default values.
                _Log = createLogMethod(DefaultLogId);
            }

            // The description stays null when the attribute is absent.
            var dsc = (DescriptorAttribute)Attribute.GetCustomAttribute(GetType(), typeof(DescriptorAttribute), true);
            if (dsc != null)
            {
                _PluginDescription = dsc.Description;
            }

            ConfigureStateMachine();
        }

        /// <summary>
        /// Set by Initialize and null until a manager is found. The background tasks, the peer
        /// checks and Dispose all read it.
        /// </summary>
        private IPluginManagement RemotePluginManager { get; set; }

        /// <summary>
        /// Stored by the ConnectToPeer task. The peer event handlers compare against its
        /// PublishingAgentInformation, and the wiring task reads its exposed interfaces from it.
        /// </summary>
        private PublishedPluginInfo CurrentPluginInfo { get; set; }

        /// <summary>
        /// Builds a new snapshot on each call. PluginState is the name of the current state, and
        /// the enabled and policy flags are always true.
        /// </summary>
        public AgentPluginInfo GetAgentPluginInfo() => new AgentPluginInfo()
        {
            PluginApiVersion = _ApiVersion,
            PluginEnabled = true,
            PluginState = _StateMachine.State.ToString(),
            PluginGuid = _PluginId,
            PluginVersion = _FileVersion,
            PluginName = _PluginName,
            PluginDescription = _PluginDescription,
            PoliciesEnforced = true
        };

        /// <summary>
        /// Clears the stop flag, starts the loop thread, queues Initialize and blocks the caller.
        /// The block ends when WaitingForRemotePlugins, MissingIRemotePluginManager or Running
        /// signals startup progress, or when the configured number of seconds has passed.
        /// </summary>
        public void OnStartPlugin()
        {
            try
            {
                _PluginStopped = false;
                _StateMachineThread = new Thread(StateMachineMain)
                {
                    IsBackground = true
                };
                _StateMachineThread.Start();
                // Queued after the thread starts. Because the trigger event starts signalled, the
                // loop may wake first, find the queue empty, and then wake again on the Set inside
                // this call.
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.Initialize);
                _Log?.Trace("OnStartPlugin - Waiting on _OnStartPluginTrigger");
                // The wait result is ignored, so returning does not mean the plugin reached
                // Running; the machine keeps running in the background after a timeout.
                _OnStartPluginTrigger.WaitOne(TimeSpan.FromSeconds(_UnifiedAgentConfig.WaitTimeForDynamicPluginStart));
                _Log?.Trace("OnStartPlugin - Finished waiting on _OnStartPluginTrigger");
            }
            catch (ThreadStateException tse)
            {
                _Log?.Error(tse, nameof(OnStartPlugin) + " - Received a " +
                                      nameof(ThreadStateException) + " starting the " +
                                      "StateMachineMain.");
                _Log?.Trace(tse);
            }
            catch (Exception ex)
            {
                _Log?.Error(ex, "OnStartPlugin.");
                _Log?.Trace(ex);
            }
        }

        /// <summary>
        /// Repeat calls return at once because of _PluginStopped. The flag is set before the event
        /// so the woken loop sees it and exits. Join allows one second, and since the thread is a
        /// background thread it cannot keep the process alive if it overruns.
        /// </summary>
        public void OnStopPlugin()
        {
            if (_PluginStopped)
            {
                return;
            }

            _PluginStopped = true;
            try
            {
                if (_StateMachineThread == null || !_StateMachineThread.IsAlive)
                {
                    return;
                }

                // Wakes the loop even when the queue is empty, so it can check _PluginStopped
                // again.
                _StateMachineTrigger.Set();
                _StateMachineThread.Join(1000);
                _StateMachineThread = null;
            }
            catch (ObjectDisposedException ode)
            {
                _Log?.Error($"{nameof(OnStopPlugin)} - Received a {nameof(ObjectDisposedException)} stopping " +
                            $"the {nameof(StateMachineMain)} {ode}");
                _Log?.Trace(ode.ToString());
            }
            catch (ThreadStateException tse)
            {
                _Log?.Error($"{nameof(OnStopPlugin)} - Received a {nameof(ThreadStateException)} stopping " +
                            $"the {nameof(StateMachineMain)} {tse}");
                _Log?.Trace(tse.ToString());
            }
            catch (Exception ex)
            {
                _Log?.Error($"{nameof(OnStopPlugin)} - {ex}");
                _Log?.Trace(ex.ToString());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Raised after every completed transition, carrying the destination state.
        /// </summary>
        internal event EventHandler<DynamicPluginStateMachineDefinitions.DynamicPluginStates> StateChangedEvent;
        /// <summary>
        /// Raised every time one of the signalling states is entered, not only during startup.
        /// </summary>
        internal event EventHandler OnStartPluginTriggerEvent;

        /// <summary>
        /// Start leads to Initialize. Initialize goes to ConnectToPeer when a remote manager is
        /// found, or to MissingIRemotePluginManager, which goes back to Initialize when the restart
        /// timer fires. ConnectToPeer and WireDynamicProxyToPlugin move forward on success, go to
        /// WaitingForRemotePlugins when the plugin is not available, or go to
        /// MissingIRemotePluginManager on a wiring failure. Running drops to PeerConnectionLost on
        /// a disconnect, and from there reconnects or waits for the plugin to be published.
        /// </summary>
        private void ConfigureStateMachine()
        {
            // Registered before any Fire, so every transition, including the first one out of
            // Start, raises StateChangedEvent.
            _StateMachine.OnTransitionCompleted(OnTransitionAction);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.Start)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.Initialize,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.Initialize);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.Initialize)
                .OnEntry(Initialize)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.MissingIPluginManagement,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.ReadyForPluginToIpcSetup,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager)
                .OnEntry(MissingIRemotePluginManagerEntry)
                .OnExit(MissingIRemotePluginManagerExit)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.Restart,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.Initialize);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer)
                .OnEntry(ConnectToPeerOnEntry)
                .OnExit(ConnectToPeerOnExit)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.PeerConnected,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.WireDynamicProxyToPlugin)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.WireDynamicProxyToPlugin)
                .OnEntry(WireDynamicProxyToPluginOnEntry)
                .OnExit(WireDynamicProxyToPluginOnExit)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.Running,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.Running)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins)
                .OnEntry(WaitingForRemotePluginsOnEntry)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginPublished,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.Running)
                .OnEntry(RunningOnEntry)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.PeerDisconnected,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.PeerConnectionLost);

            _StateMachine
                .Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.PeerConnectionLost)
                .OnEntry(PeerConnectionLostOnEntry)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.ReconnectToPeer,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable,
                    DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins);
        }

        /// <summary>
        /// Logs and returns, so a stale trigger, such as a late PeerConnected while Running, cannot
        /// break the loop.
        /// </summary>
        private void UnhandledTriggerAction(DynamicPluginStateMachineDefinitions.DynamicPluginStates state,
            DynamicPluginStateMachineDefinitions.Triggers trigger)
        {
            _Log?.Warning($"{nameof(UnhandledTriggerAction)} - {nameof(DynamicPluginStateMachineDefinitions.DynamicPluginStates)}" +
                          $" {state}, {nameof(DynamicPluginStateMachineDefinitions.Triggers)} {trigger}");
        }

        /// <summary>
        /// Entry action of Initialize. It finds the remote manager, asks it for this plugin's
        /// management object by _PluginId and subscribes to its events. If either lookup returns
        /// null, it queues MissingIPluginManagement instead.
        /// </summary>
        private void Initialize()
        {
            var pm = _PluginManager.FindPluginByType(typeof(IRemotePluginManager));
            if (pm == null)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.MissingIPluginManagement);
                return;
            }

            RemotePluginManager = (pm as RemoteManagementAccessor).GetPluginManagement(_PluginId);
            if (RemotePluginManager == null)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.MissingIPluginManagement);
                return;
            }

            // Removing first keeps a single subscription per event when Initialize is entered
            // again after a Restart.
            RemotePluginManager.RpcSystemAvailableEvent -= PluginManagement_OnRpcSystemAvailable;
            RemotePluginManager.RpcSystemUnavailableEvent -= PluginManagement_OnRpcSystemUnavailable;
            RemotePluginManager.RemotePluginPublishedEvent -= PluginManagement_OnRemotePluginPublished;
            RemotePluginManager.RemotePluginLostEvent -= PluginManagement_OnRemotePluginLost;
            RemotePluginManager.PeerConnectedEvent -= PluginManagement_OnPeerConnected;
            RemotePluginManager.PeerDisconnectedEvent -= PluginManagement_OnPeerDisconnected;

            RemotePluginManager.RpcSystemAvailableEvent += PluginManagement_OnRpcSystemAvailable;
            RemotePluginManager.RpcSystemUnavailableEvent += PluginManagement_OnRpcSystemUnavailable;
            RemotePluginManager.RemotePluginPublishedEvent += PluginManagement_OnRemotePluginPublished;
            RemotePluginManager.RemotePluginLostEvent += PluginManagement_OnRemotePluginLost;
            RemotePluginManager.PeerConnectedEvent += PluginManagement_OnPeerConnected;
            RemotePluginManager.PeerDisconnectedEvent += PluginManagement_OnPeerDisconnected;
            // Queued rather than fired, because this runs inside a Fire call on the loop thread;
            // the loop fires it next.
            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.ReadyForPluginToIpcSetup);
        }

        /// <summary>
        /// Runs the connection checks on a pool task so the loop thread returns at once. Each path
        /// queues one trigger, except the path that only requests a connection. On that path
        /// PeerConnected arrives later from PluginManagement_OnPeerConnected, once the publishing
        /// agent matches.
        /// </summary>
        private void ConnectToPeerOnEntry()
        {
            _SetupRpCancellationTokenSource = new CancellationTokenSource();

            Task.Run(async () =>
            {
                try
                {
                    // Reset for each attempt; only WireUpEvent sets it again.
                    _WiredUpIFrameworkPluginConditionNotification = false;
                    var isPluginAvailable = await RemotePluginManager.IsPluginAvailableAsync(_PluginId);
                    if (isPluginAvailable)
                    {
                        var pluginInfo = await RemotePluginManager.GetPluginInfoAsync(_PluginId);
                        CurrentPluginInfo = pluginInfo;
                        // An already connected peer gets PeerConnected queued directly, because no
                        // connect event would follow.
                        if (RemotePluginManager.IsPeerConnected(CurrentPluginInfo.PublishingAgentInformation))
                        {
                            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.PeerConnected);
                        }
                        else
                        {
                            RemotePluginManager.RequestConnectToPeer(CurrentPluginInfo.PublishingAgentInformation,
                                _SetupRpCancellationTokenSource.Token);
                        }
                    }
                    else
                    {
                        QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                    }
                }
                catch (InvalidOperationException ioe)
                {
                    _Log?.Error($"{nameof(ConnectToPeerOnEntry)} - {nameof(InvalidOperationException)} occured: {ioe}");
                    // Treated as an RPC system that is not ready yet, so the machine waits for the
                    // plugin to be published instead of failing.
                    _Log?.Info($"{nameof(ConnectToPeerOnEntry)} - Looks like RPC is not completely setup yet.");
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
                catch (PluginGuidNotFoundException pgnfe)
                {
                    _Log?.Error($"{nameof(ConnectToPeerOnEntry)} - {nameof(PluginGuidNotFoundException)} occured: {pgnfe}");
                    _Log?.Info($"{nameof(ConnectToPeerOnEntry)} - Looks like plugin \"{_PluginId}\" has not been published yet.");
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
                catch (Exception exc)
                {
                    _Log?.Error("ConnectToPeerOnEntry - Unexpected exception while trying to connect to peer!!");
                    _Log?.Trace(exc.ToString());
                    // Any other failure goes to MissingIRemotePluginManager, which starts again
                    // from Initialize after the timer.
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure);
                }
            }, _SetupRpCancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancels the token given to RequestConnectToPeer, and the task itself if it has not
        /// started yet.
        /// </summary>
        private void ConnectToPeerOnExit()
        {
            _SetupRpCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Entry action of WireDynamicProxyToPlugin. For each exposed interface, a pool task
        /// fetches a remote proxy, stores it in the matching private field and hooks its events,
        /// including events of the interfaces it inherits. It then queues Running. A proxy
        /// exception leads to MissingIRemotePluginManager, an InvalidOperationException to
        /// WaitingForRemotePlugins, and a cancellation queues nothing.
        /// </summary>
        private void WireDynamicProxyToPluginOnEntry()
        {
            _SetupRpCancellationTokenSource = new CancellationTokenSource();

            Task.Run(async () =>
            {
                // Captured once, because the field is replaced when the state is entered again;
                // this task keeps checking its own source.
                CancellationToken token = _SetupRpCancellationTokenSource.Token;
                try
                {
                    var interfacesInObject =
                        CurrentPluginInfo.GetExposedInterfaceTypes(out var notFoundTypes, _Log);
                    interfacesInObject = interfacesInObject.RemoveTypesThatAreInherited();
                    // The list is put into a fixed order, so fields and events are processed in
                    // the same sequence on every attempt.
                    interfacesInObject.Sort(TypeSorter.CompareTypesByFullName);
                    // Unresolved types reported by GetExposedInterfaceTypes are only logged;
                    // wiring continues with the rest.
                    if (_Log != null && notFoundTypes.Any())
                    {
                        _Log.Warning($"{nameof(WireDynamicProxyToPluginOnEntry)} - The type " +
                                     String.Join(", ", notFoundTypes.ToArray()) + " were not found");
                    }

                    //Use a hashset to avoid adding the type multiple times
                    var inheritedInterfaceTypes = new HashSet<Type>();
                    foreach (Type pluginInterface in interfacesInObject)
                    {
                        // Cancellation is checked once per interface. A cancelled loop queues
                        // nothing, as the state has been left and a trigger would reach the next one.
                        token.ThrowIfCancellationRequested();
                        object dynamicProxy = null;
                        try
                        {
                            // A null proxy only skips this interface. An exception is logged here
                            // with the interface name and rethrown, so the outer handler sends the
                            // machine to MissingIRemotePluginManager, which retries after 30
                            // seconds.
                            dynamicProxy = await RemotePluginManager
                                .GetInterfaceAsync(pluginInterface, CurrentPluginInfo);

                            if (dynamicProxy == null)
                            {
                                _Log?.Warning($"{nameof(WireDynamicProxyToPluginOnEntry)} - The " +
                                              $"interface {pluginInterface} could not be found in the RPC");
                                continue;
                            }
                        }
                        catch (DynamicInterfaceProxyException dipe)
                        {
                            _Log?.Error(
                                $"{nameof(WireDynamicProxyToPluginOnEntry)} - Failed to retrieve a dynamic proxy for interface \"" +
                                pluginInterface.FullName + "\"!!");
                            _Log?.Trace(dipe.ToString());
                            throw;
                        }

                        var pluginType = GetType();
                        var proxyFieldName = pluginInterface.ProxyFieldNameFromType();
                        FieldInfo proxyFieldInfo = null;

                        // The condition interface's proxy goes into this base class's private
                        // field. GetField on the derived type does not return private fields
                        // declared in a base class, so the lookup is made on the base type found
                        // by TryGetBaseType.
                        if (pluginInterface == typeof(IFrameworkPluginConditionNotification))
                        {
                            if (pluginType.BaseType == null ||
                                !pluginType.TryGetBaseType(typeof(BaseDynamicPlugin), out var baseTypeOfPluginType))
                            {
                                _Log?.Error($"{nameof(WireDynamicProxyToPluginOnEntry)} - Dynamic plugin does not " +
                                            $"have a base type of type {nameof(BaseDynamicPlugin)}");
                            }
                            else
                            {
                                proxyFieldInfo = baseTypeOfPluginType.GetField(
                                    nameof(_IFrameworkPluginConditionNotification),
                                    BindingFlags.NonPublic | BindingFlags.Instance);
                            }
                        }
                        else
                        {
                            // Every other interface needs a private instance field on the concrete
                            // plugin type, with the name given by ProxyFieldNameFromType; a
                            // missing field only skips the interface.
                            proxyFieldInfo = pluginType.GetField(proxyFieldName,
                                BindingFlags.NonPublic | BindingFlags.Instance);
                        }

                        if (proxyFieldInfo == null)
                        {
                            _Log?.Warning($"{nameof(WireDynamicProxyToPluginOnEntry)} - The " +
                                          $"field {proxyFieldName} does not exist in the plugin");
                            continue;
                        }

                        // Assigned before the events are wired, because WireUpEvent reads the
                        // proxy back out of this field.
                        proxyFieldInfo.SetValue(this, dynamicProxy);
                        _Log?.Info($"{nameof(WireDynamicProxyToPluginOnEntry)} - Updated " +
                                   $"field {proxyFieldName}");

                        var eventInfos = pluginInterface.GetEvents();
                        WireUpEvent(eventInfos, proxyFieldInfo, pluginInterface);

                        // GetEvents on an interface type does not return events declared on the
                        // interfaces it inherits, so each inherited interface is visited and its
                        // events are hooked through this same proxy field.
                        Type[] implementedInterfaceTypes = pluginInterface.GetInterfaces();
                        foreach (Type implementedInterfaceType in implementedInterfaceTypes)
                        {
                            //see if the inherited interface is already added
                            if (!inheritedInterfaceTypes.Contains(implementedInterfaceType))
                            {
                                // An inherited interface that is also in the wiring list and can
                                // be proxied on its own is skipped here and not recorded, so its
                                // own entry in the list handles its events. Otherwise its events
                                // are forwarded through the parent's proxy.
                                if (interfacesInObject.Contains(implementedInterfaceType))
                                {
                                    //the implemented type actually can be dynamic proxied itself
                                    object subDynamicProxy = null;
                                    try
                                    {
                                        subDynamicProxy = await RemotePluginManager
                                            .GetInterfaceAsync(implementedInterfaceType, CurrentPluginInfo);
                                    }
                                    catch (DynamicInterfaceProxyException)
                                    {
                                        subDynamicProxy = null;
                                    }


                                    if (subDynamicProxy != null)
                                    {
                                        continue; //continue on to the next inherited interface if we could create the proxy
                                    }

                                    // this situation may come about from conditional compiles some hardware may not have an API since it was not compiled in
                                    _Log?.Info($"{nameof(WireDynamicProxyToPluginOnEntry)} - SubType {implementedInterfaceType.Name} " +
                                               $"was not available over RPC attaching the parent type {pluginInterface.Name}");
                                        
                                }

                                // Recorded so that an interface shared by several parents is wired
                                // once only, through the first of those parents in list order.
                                inheritedInterfaceTypes.Add(implementedInterfaceType);
                                WireUpEvent(implementedInterfaceType.GetEvents(), proxyFieldInfo, pluginInterface,
                                    implementedInterfaceType);
                            }
                        }

                        proxyFieldInfo = null; //rinse and repeat
                    }

                    // Skipped interfaces, missing fields and missing forwarding methods only
                    // produce warnings, so the machine still goes to Running.
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.Running);
                }
                catch (DynamicInterfaceProxyException dipe)
                {
                    _Log?.Error("WireDynamicProxyToPluginOnEntry - Failed to retreive a dynamic proxy!!");
                    _Log?.Trace(dipe.ToString());
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure);
                }
                catch (InvalidOperationException)
                {
                    _Log?.Info("WireDynamicProxyToPluginOnEntry - Looks like the RPC was lost...");
                    // An InvalidOperationException from the manager is read as a lost RPC system,
                    // and the machine goes to wait for the plugin to be published.
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    _Log?.Info("WireDynamicProxyToPluginOnEntry - Wiring was cancelled as the state was left.");
                }
                catch (Exception e)
                {
                    _Log?.Error("WireDynamicProxyToPluginOnEntry - Unexpected exception while trying to wire up Dynamic Plugin!!");
                    _Log?.Trace(e.ToString());
                    // Also catches the ArgumentException that Delegate.CreateDelegate throws when
                    // a forwarding method's signature does not match the event's handler type.
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure);
                }

                return;
            }, _SetupRpCancellationTokenSource.Token);
        }

        /// <summary>
        /// Stops the wiring task at its next per-interface check.
        /// </summary>
        private void WireDynamicProxyToPluginOnExit()
        {
            _SetupRpCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Releases the OnStartPlugin wait, so startup returns without sitting out the timeout
        /// while the remote plugin is unpublished.
        /// </summary>
        private void WaitingForRemotePluginsOnEntry()
        {
            SetOnStartPluginTrigger();
        }

        /// <summary>
        /// Releases the OnStartPlugin wait and arms the one-shot timer. Its Restart trigger sends
        /// the machine back to Initialize, and leaving this state stops the timer.
        /// </summary>
        private void MissingIRemotePluginManagerEntry()
        {
            SetOnStartPluginTrigger();
            StartRestartTrigger((int)new TimeSpan(0, 0, 0, MissingIPluginManagementRetrySeconds).TotalMilliseconds);
        }

        private void MissingIRemotePluginManagerExit()
        {
            StopRestartTrigger();
        }

        private void RunningOnEntry()
        {
            // This opens the gate for ThrowIfPluginUnavailable and CurrentConditionAsync before
            // OnStartPlugin returns and subscribers are told, so they see the plugin available.
            _PluginUnavailable = false;
            SetOnStartPluginTrigger();
            _Log?.Trace("RunningOnEntry - Letting everyone know about PluginConditionChangeHandler state change");
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marks the plugin unavailable and tells subscribers before choosing the next state. With
        /// the RPC system down it goes to waiting straight away; otherwise a pool task asks whether
        /// the plugin is still published and queues ReconnectToPeer or RemotePluginNotAvailable.
        /// </summary>
        private void PeerConnectionLostOnEntry()
        {
            _PluginUnavailable = true;
            _Log?.Trace("PeerConnectionLostOnEntry - Letting everyone know about PluginConditionChangeHandler state change");
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);

            // RpcSystemAvailable is read on the loop thread; when it is false, no availability
            // query is made.
            if (!RemotePluginManager.RpcSystemAvailable)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                return;
            }

            // A failed availability query counts as not available, so the machine does not stay
            // in PeerConnectionLost.
            Task.Run(async () =>
            {
                try
                {
                    if (await RemotePluginManager.IsPluginAvailableAsync(_PluginId))
                    {
                        QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.ReconnectToPeer);
                    }
                    else
                    {
                        QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                    }
                }
                catch (Exception e)
                {
                    _Log?.Error($"{nameof(PeerConnectionLostOnEntry)} - Exception while checking the plugin's availability: {e}");
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
            });
        }

        /// <summary>
        /// Sets the wait handle and then raises OnStartPluginTriggerEvent, on every entry to the
        /// three signalling states.
        /// </summary>
        private void SetOnStartPluginTrigger()
        {
            _OnStartPluginTrigger.Set();
            OnStartPluginTriggerEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lets derived classes guard calls to remote proxies. It throws until RunningOnEntry
        /// clears _PluginUnavailable, and throws again once a peer connection is lost.
        /// </summary>
        protected void ThrowIfPluginUnavailable()
        {
            if (_PluginUnavailable)
            {
                throw new InvalidOperationException("Currently the plugin is unavailable");
            }
        }

        /// <summary>
        ///     Withes up all the events in the plugin to dynamic proxy
        ///     the realInterface property is used to account for the situation where due to inheritance
        ///     the prefix for the event init is from the base class whereas the event name is from the inherited class
        ///     e.g. FlashUtility_LongRunningStateChange (prefixed) INotifyPropertyChanged.PropertyChanged (event name and interface name).
        /// </summary>
        /// <param name="eventInfos"></param>
        /// <param name="fieldInfo"></param>
        /// <param name="pluginInterface"></param>
        /// <param name="realInterface"></param>
        private void WireUpEvent(EventInfo[] eventInfos, FieldInfo fieldInfo, Type pluginInterface,
            Type realInterface = null)
        {
            // Having nothing to hook is not an error; an interface without events returns here
            // quietly.
            if (!IsValid(eventInfos, fieldInfo, pluginInterface))
            {
                return;
            }

            foreach (EventInfo eventInfo in eventInfos)
            {
                // The plugin must expose a public event with the same name, or this proxy event is
                // not forwarded.
                if (GetType().GetEvent(eventInfo.Name) == null)
                {
                    _Log?.Warning($"{nameof(WireUpEvent)} - The event " +
                                  $"{eventInfo.Name} does not exist in the plugin");
                    continue;
                }

                // Read from the field that WireDynamicProxyToPluginOnEntry has just assigned; a
                // null means no proxy was stored there.
                object fieldValue = fieldInfo.GetValue(this);
                if (fieldValue == null)
                {
                    _Log?.Warning($"{nameof(WireUpEvent)} - The {nameof(fieldValue)} containing event {eventInfo.Name}" +
                                  $" does not exist in the plugin");
                    continue;
                }

                var pluginType = GetType();
                MethodInfo eventForwardMethodInfo = null;
                // Forwarding methods are named Interface_Event, for example
                // IFrameworkPluginConditionNotification_PluginConditionChangeHandler. That one is
                // private to this class, so it is looked up on the base type.
                if (pluginInterface == typeof(IFrameworkPluginConditionNotification))
                {
                    if (pluginType.BaseType != null &&
                        pluginType.TryGetBaseType(typeof(BaseDynamicPlugin), out Type baseTypeOfPluginType))
                    {
                        _Log?.Info(
                            $"{nameof(WireUpEvent)} - Wiring to event named {pluginInterface.Name}_{eventInfo.Name} in BaseType");
                        var eventForwardingName = pluginInterface.Name + "_" + eventInfo.Name;
                        eventForwardMethodInfo = baseTypeOfPluginType.GetMethod(eventForwardingName,
                            BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                    else
                    {
                        _Log?.Error($"{nameof(WireUpEvent)} - Dynamic plugin does not " +
                                    $"have a base type of type {nameof(BaseDynamicPlugin)}");
                    }
                }
                else if (realInterface == typeof(IFrameworkPluginConditionNotification))
                {
                    if (pluginType.BaseType != null &&
                        pluginType.TryGetBaseType(typeof(BaseDynamicPlugin), out Type baseTypeOfPluginType))
                    {
                        _Log?.Info(
                            $"{nameof(WireUpEvent)} - Wiring to event named {realInterface.Name}_{eventInfo.Name} in BaseType");
                        var eventForwardingName = realInterface.Name + "_" + eventInfo.Name;
                        eventForwardMethodInfo = baseTypeOfPluginType.GetMethod(eventForwardingName,
                            BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                    else
                    {
                        _Log?.Error($"{nameof(WireUpEvent)} - Dynamic plugin does not " +
                                    $"have a base type of type {nameof(BaseDynamicPlugin)}");
                    }
                }
                else
                {
                    _Log?.Info(
                        $"{nameof(WireUpEvent)} - Wiring to event named {pluginInterface.Name}_{eventInfo.Name} in current Type");
                    // Every other interface, inherited or not, uses the parent interface name as
                    // the prefix: for a parent IFoo that inherits an event PropertyChanged, the
                    // method looked for is IFoo_PropertyChanged on the concrete type.
                    var eventForwardingName = pluginInterface.Name + "_" + eventInfo.Name;
                    eventForwardMethodInfo = pluginType.GetMethod(eventForwardingName,
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }

                if (eventForwardMethodInfo == null)
                {
                    _Log?.Warning($"{nameof(WireUpEvent)} - The {nameof(eventForwardMethodInfo)} containing event {eventInfo.Name}" +
                                  $" does not exist in the plugin");
                    continue;
                }

                // Binds the private method to this instance using the event's handler type, then
                // attaches it to the proxy object so its events reach the plugin.
                Delegate handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, eventForwardMethodInfo);
                eventInfo.AddEventHandler(fieldValue, handler);
                _Log?.Info($"{nameof(WireUpEvent)} - Hooked up event {eventInfo.Name}");
                // Caching the proxy lets CurrentConditionAsync ask the remote side for the
                // condition instead of answering from local state.
                if (pluginInterface == typeof(IFrameworkPluginConditionNotification) ||
                    (realInterface != null && realInterface == typeof(IFrameworkPluginConditionNotification)))
                {
                    _WiredUpIFrameworkPluginConditionNotification = true;
                    _IFrameworkPluginConditionNotification = fieldValue as IFrameworkPluginConditionNotification;
                    _Log?.Info($"{nameof(WireUpEvent)} - The {nameof(_WiredUpIFrameworkPluginConditionNotification)} has been set to true");
                }
            }
        }

        /// <summary>
        /// True only when there are events and both the field and the interface are known.
        /// </summary>
        private static bool IsValid(EventInfo[] eventInfos, FieldInfo fieldInfo, Type pluginInterface)
        {
            if (eventInfos == null)
            {
                return false;
            }

            if (eventInfos.Length == 0)
            {
                return false;
            }

            if (fieldInfo == null)
            {
                return false;
            }

            if (pluginInterface == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on a timer thread, so it only queues; the loop thread performs the transition.
        /// </summary>
        private void OnRestartTriggerEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.Restart);
        }

        /// <summary>
        /// The trigger is enqueued under the lock before the event is set, so the woken loop always
        /// finds it. Several triggers queued before the loop wakes are all drained in one pass.
        /// </summary>
        private void QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers trigger)
        {
            lock (_StateMachineTriggerQueue)
            {
                _StateMachineTriggerQueue.Enqueue(trigger);
            }

            _StateMachineTrigger.Set();
        }

        /// <summary>
        /// The interval is in milliseconds. Timer.Interval rejects zero or negative values with an
        /// ArgumentException, which is logged here and leaves the timer stopped, since Stop has
        /// already run.
        /// </summary>
        internal void StartRestartTrigger(int interval)
        {
            try
            {
                // This compleletely resets the interval and Elapsed event.
                // If we don't stop the timer then the time starts the elasped
                // event is triggered.
                _RestartTriggerTimer.Stop();
                _RestartTriggerTimer.Interval = interval;
                _RestartTriggerTimer.Start();
            }
            catch (ArgumentException ae)
            {
                _Log?.Error($"{nameof(StartRestartTrigger)} - ArgumentException starting the _RestartTriggerTimer");
                _Log?.Trace(ae.ToString());
            }
        }

        private void StopRestartTrigger()
        {
            _RestartTriggerTimer.Stop();
        }

        private void PluginManagement_OnRpcSystemAvailable(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Queued whatever the current state is. Where RemotePluginNotAvailable is not permitted,
        /// as in Running, the unhandled-trigger handler only logs it.
        /// </summary>
        private void PluginManagement_OnRpcSystemUnavailable(object sender, EventArgs e)
        {
            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
        }

        /// <summary>
        /// The manager reports every published plugin; only this plugin's Id moves the machine from
        /// WaitingForRemotePlugins back to ConnectToPeer.
        /// </summary>
        private void PluginManagement_OnRemotePluginPublished(object sender, PublishedPluginInfo e)
        {
            if (_PluginId == e.PluginId)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginPublished);
            }
        }

        private void PluginManagement_OnRemotePluginLost(object sender, PublishedPluginInfo e)
        {
            if (_PluginId == e.PluginId)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
            }
        }

        private void PluginManagement_OnPeerConnected(object sender, AgentDeets peerDeets)
        {
            // Matched on the publishing agent stored by the ConnectToPeer task. Before that task
            // has run, CurrentPluginInfo is null and every peer event is ignored.
            if (CurrentPluginInfo != null && CurrentPluginInfo.PublishingAgentInformation == peerDeets)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.PeerConnected);
            }
        }

        private void PluginManagement_OnPeerDisconnected(object sender, AgentDeets peerDeets)
        {
            if (CurrentPluginInfo != null && CurrentPluginInfo.PublishingAgentInformation == peerDeets)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.PeerDisconnected);
            }
        }

        private void OnTransitionAction(
            StateMachine<DynamicPluginStateMachineDefinitions.DynamicPluginStates,
                DynamicPluginStateMachineDefinitions.Triggers>.Transition obj)
        {
            _Log?.Verbose($"{nameof(OnTransitionAction)} - Transitioned from {obj.Source} to " +
                          $"{obj.Destination} because of {obj.Trigger}");
            StateChangedEvent?.Invoke(this, obj.Destination);
        }

        /// <summary>
        /// Only the disposing path does any work, and only once. Events are detached first, then
        /// OnStopPlugin wakes and joins the loop before the handles it waits on are disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (_Disposed)
            {
                return;
            }

            _Disposed = true;
            // The manager outlives this plugin: its events must no longer reach the wait handles
            // disposed below.
            if (RemotePluginManager != null)
            {
                RemotePluginManager.RpcSystemAvailableEvent -= PluginManagement_OnRpcSystemAvailable;
                RemotePluginManager.RpcSystemUnavailableEvent -= PluginManagement_OnRpcSystemUnavailable;
                RemotePluginManager.RemotePluginPublishedEvent -= PluginManagement_OnRemotePluginPublished;
                RemotePluginManager.RemotePluginLostEvent -= PluginManagement_OnRemotePluginLost;
                RemotePluginManager.PeerConnectedEvent -= PluginManagement_OnPeerConnected;
                RemotePluginManager.PeerDisconnectedEvent -= PluginManagement_OnPeerDisconnected;
            }
            OnStopPlugin();
            _OnStartPluginTrigger?.Dispose();
            _StateMachineTrigger?.Dispose();
            _RestartTriggerTimer?.Dispose();
            _SetupRpCancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// Each wake drains the queue. With two triggers queued, the first pass dequeues one (count
        /// now 1) and fires it, the second dequeues the other (count 0) and fires it, then the loop
        /// returns to WaitOne. A trigger queued during Fire sets the event, so the next WaitOne
        /// passes at once even when the count read was 0. An empty queue leaves the trigger at None
        /// and nothing is fired.
        /// </summary>
        private void StateMachineMain()
        {
            try
            {
                while (!_PluginStopped)
                {
                    DynamicPluginStateMachineDefinitions.Triggers trigger =
                        DynamicPluginStateMachineDefinitions.Triggers.None;
                    var triggerQueueCount = 0;

                    _StateMachineTrigger.WaitOne();
                    do
                    {
                        lock (_StateMachineTriggerQueue)
                        {
                            if (_StateMachineTriggerQueue.Count > 0)
                            {
                                trigger = _StateMachineTriggerQueue.Dequeue();
                                triggerQueueCount = _StateMachineTriggerQueue.Count;
                            }
                        }

                        try
                        {
                            if (trigger != DynamicPluginStateMachineDefinitions.Triggers.None)
                            {
                                _StateMachine.Fire(trigger);
                            }
                        }
                        catch (Exception ex)
                        {
                            _Log?.Error($"{nameof(StateMachineMain)} - Exception while handling state machine trigger " +
                                        $"{trigger.ToString()} {ex}");
                            _Log?.Trace(ex.ToString());
                        }
                    } while (triggerQueueCount > 0 && !_PluginStopped);
                }
            }
            catch (Exception ex)
            {
                _Log?.Error($"{nameof(StateMachineMain)} - Exception while running {nameof(StateMachineMain)} main loop {ex}");
                throw;
            }
        }

        /// <summary>
        /// Reports unavailable until Running. After that it returns the remote proxy's answer when
        /// the condition interface was wired, and otherwise a local available condition. Local
        /// answers are wrapped in Task.Run, so every path returns a task.
        /// </summary>
        public Task<PluginCondition> CurrentConditionAsync()
        {
            if (_PluginUnavailable)
            {
                return Task.Run<PluginCondition>(() => new PluginUnavailableCondition());
            }

            if (_WiredUpIFrameworkPluginConditionNotification)
            {
                ThrowIfPluginUnavailable();
                return _IFrameworkPluginConditionNotification.CurrentConditionAsync();
            }

            return Task.Run<PluginCondition>(() => new PluginAvailableCondition());
        }

        /// <summary>
        /// Raised on entry to Running or PeerConnectionLost, and passed on from the remote proxy's
        /// own condition event once that is wired.
        /// </summary>
        public event EventHandler PluginConditionChangeHandler;

        /// <summary>
        /// Found by name in WireUpEvent (interface name, underscore, event name). If the name
        /// changes, the hookup only logs a warning and the remote event is no longer forwarded.
        /// </summary>
        private void IFrameworkPluginConditionNotification_PluginConditionChangeHandler(object sender, EventArgs e)
        {
            _Log?.Info($"{nameof(IFrameworkPluginConditionNotification_PluginConditionChangeHandler)} - Event being raised");
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
