/*
 * Base class for agent plugins whose interfaces are served by a remote publisher over RPC. The
 * constructor reads PluginAttribute and DescriptorAttribute, builds the wait handles, the trigger
 * queue and a Stateless state machine, and configures its states. OnStartPlugin starts a dedicated
 * thread for StateMachineMain, queues Initialize, and waits until an entry action signals startup
 * or the configured timeout passes. Entry actions, background tasks, the restart timer and the
 * plugin manager's events all request state changes through QueueTrigger. Only that thread fires
 * them. Initialize finds the plugin manager and subscribes to its events, and WireUpEvent binds
 * remote proxy events to handler methods.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Stateless;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public abstract partial class BaseDynamicAgentPlugin : IAgentPlugin, IFrameworkPlugin, IFrameworkPluginConditionNotification
    {
        /// <summary>
        /// Log id used when the class carries no PluginAttribute.
        /// </summary>
        private const string DefaultLogId = "DYNPL";
        private const string GraphFileName = "DynamicAgentPluginGraph.dot";

        /// <summary>
        /// Delay before a missing plugin manager is looked up again;
        /// MissingIRemotePluginManagerEntry converts it to milliseconds.
        /// </summary>
        internal const int MissingIPluginManagementRetrySeconds = 30;

        private readonly IAgent _Agent;
        private readonly string _ApiVersion;
        private readonly string _FileVersion;
        private readonly Log _Log;
        private readonly string _PluginDescription;
        private readonly Guid _PluginId;
        private readonly string _PluginName;
        /// <summary>
        /// One-shot timer that queues Restart while in MissingIRemotePluginManager.
        /// </summary>
        private readonly System.Timers.Timer _RestartTriggerTimer;
        /// <summary>
        /// Fired only from the StateMachineMain thread, so entry and exit actions never run
        /// concurrently with each other.
        /// </summary>
        private readonly StateMachine<DynamicPluginStateMachineDefinitions.DynamicPluginStates, DynamicPluginStateMachineDefinitions.Triggers> _StateMachine;
        /// <summary>
        /// Wakes StateMachineMain when triggers are queued. It starts signaled, so the thread's
        /// first wait passes at once.
        /// </summary>
        private readonly AutoResetEvent _StateMachineTrigger;
        /// <summary>
        /// Released by entry actions through SetOnStartPluginTrigger and awaited by OnStartPlugin.
        /// </summary>
        private readonly AutoResetEvent _OnStartPluginTrigger;
        /// <summary>
        /// Shared by QueueTrigger and StateMachineMain, and always accessed under a lock on itself.
        /// </summary>
        private readonly Queue<DynamicPluginStateMachineDefinitions.Triggers> _StateMachineTriggerQueue;

        private bool _Disposed;
        /// <summary>
        /// The state machine loop ends once this is true and the thread has been woken.
        /// </summary>
        private bool _PluginStopped;
        /// <summary>
        /// True from construction until Running is entered and again from PeerConnectionLost. It is
        /// read by CurrentConditionAsync and ThrowIfPluginUnavailable.
        /// </summary>
        private bool _PluginUnavailable;
        /// <summary>
        /// Belongs to the current connect or wiring task and is replaced on each of those entries.
        /// </summary>
        private CancellationTokenSource _SetupRpCancellationTokenSource;
        private Thread _StateMachineThread;
        /// <summary>
        /// Remote condition proxy, set by WireUpEvent together with the flag below.
        /// </summary>
        private IFrameworkPluginConditionNotification _IFrameworkPluginConditionNotification;
        private bool _WiredUpIFrameworkPluginConditionNotification;

        /// <summary>
        /// Raised after every completed transition with the destination state.
        /// </summary>
        internal event EventHandler<DynamicPluginStateMachineDefinitions.DynamicPluginStates> StateChangedEvent;
        internal event EventHandler OnStartPluginTriggerEvent;

        /// <summary>
        /// Throws unless the agent is non-null and its AgentConfig implements IUnifiedAgentConfig.
        /// A PluginAttribute Id that does not parse as a Guid also throws. The log id is that Guid
        /// in "N" format (32 hex digits, no hyphens), upper-cased with the invariant culture.
        /// </summary>
        protected BaseDynamicAgentPlugin(IAgent  agent, string fileVersion = "Not Set")
        {
            _Agent = agent ??  throw new ArgumentNullException(nameof(agent)) ;
            if (!(_Agent.AgentConfig is IUnifiedAgentConfig))
            {
                throw new ArgumentException("AgentConfig is null or not of type IUnifiedAgentConfig", nameof(agent));
            }
            // Unavailable until the Running state is reached.
            _PluginUnavailable = true;
            _IFrameworkPluginConditionNotification = null;
            _FileVersion = fileVersion;

            // With AutoReset off, each Start fires Elapsed at most once.
            _RestartTriggerTimer = new System.Timers.Timer {AutoReset = false};
            _RestartTriggerTimer.Elapsed += OnRestartTriggerEvent;
            _OnStartPluginTrigger = new AutoResetEvent(false);
            _StateMachineTrigger = new AutoResetEvent(true);
            _StateMachineTriggerQueue = new Queue<DynamicPluginStateMachineDefinitions.Triggers>();
            _StateMachine = new StateMachine<DynamicPluginStateMachineDefinitions.DynamicPluginStates, DynamicPluginStateMachineDefinitions.Triggers>(DynamicPluginStateMachineDefinitions.DynamicPluginStates.Start);
            // Stateless by default throws for a trigger the current state does not permit. Here
            // such triggers are only logged, so late triggers from finished tasks or manager
            // events cannot break the loop.
            _StateMachine.OnUnhandledTrigger(UnhandledTriggerAction);

            var plugin =
                (PluginAttribute)
                Attribute.GetCustomAttribute(GetType(), typeof(PluginAttribute));
            // Without the attribute, _PluginName and _ApiVersion stay null.
            if (plugin != null)
            {
                _PluginName = plugin.Name;
                _ApiVersion = plugin.Version;
 
                if (!Guid.TryParse(plugin.Id, out _PluginId))
                {
                    throw new Exception("PluginAttribute Id attribute is not a valid Guid");
                }
                _Log = agent.CreateLog(_PluginId.ToString("N").ToUpper(CultureInfo.InvariantCulture));
            }
            else
            {
                _Log = agent.CreateLog(DefaultLogId);
            }

            var desc =
                (DescriptorAttribute)
                Attribute.GetCustomAttribute(GetType(), typeof(DescriptorAttribute));
            if (desc != null)
            {
                _PluginDescription = desc.Description;
            }
            // Runs last, after every handle and field the configured actions use has been created.
            ConfigureStateMachine();
        }

        /// <summary>
        /// Null until Initialize obtains it from the agent's plugin manager.
        /// </summary>
        private IPluginManagement RemotePluginManager { set; get; }
        private PublishedPluginInfo CurrentPluginInfo { set; get; }

        public AgentPluginInfo GetAgentPluginInfo()
        {
            // PluginState reports the current state machine state by name.
            return new AgentPluginInfo
            {
                PluginApiVersion = _ApiVersion,
                PluginEnabled = true,
                PluginState = _StateMachine.State.ToString(),
                PluginGuid = _PluginId,
                PluginVersion = _FileVersion,
                PluginName = _PluginName,
                PluginDescription = _PluginDescription,
                PoliciesEnforced = true,
            };
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We catch types inside")]
        public void OnStartPlugin()
        {
            // The thread is started before Initialize is queued. QueueTrigger's Set wakes it, and
            // the queue lock keeps the order safe.
            try
            {
                _PluginStopped = false;
                _StateMachineThread = new Thread(StateMachineMain);
                _StateMachineThread.Start();
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.Initialize);

                IUnifiedAgentConfig agentConfig = _Agent.AgentConfig as IUnifiedAgentConfig;
                if (agentConfig == null)
                {
                    throw new InvalidOperationException("AgentConfig is not of type IUnifiedAgentConfig");
                }
                _Log?.Debug("OnStartPlugin - Waiting on _OnStartPluginTrigger");
                // Returns on the first signal or after WaitTimeForDynamicPluginStart seconds, for
                // example after 10 s for a value of 10. The result is not checked, so startup
                // continues either way.
                _OnStartPluginTrigger.WaitOne(TimeSpan.FromSeconds(agentConfig.WaitTimeForDynamicPluginStart));
                _Log?.Debug("OnStartPlugin - Finished waiting on _OnStartPluginTrigger");
            }
            catch (ThreadStateException e)
            {
                _Log?.Error($"OnStartPlugin - Received a ThreadStateException starting the StateMachineMain {e}");
                _Log?.Trace(e.ToString());
            }
            catch (Exception e)
            {
                _Log?.Error($"OnStartPlugin - {e}");
                _Log?.Trace(e.ToString());
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We catch types inside")]
        public void OnStopPlugin()
        {
            // A second call, including the one made from Dispose, returns at once.
            if (_PluginStopped)
            {
                return;
            }
            _PluginStopped = true;
            try
            {
                if (_StateMachineThread.IsAlive)
                {
                    // Wakes the loop so it sees _PluginStopped, then waits up to one second. The
                    // reference is cleared whether or not the thread has ended.
                    _StateMachineTrigger.Set();
                    _StateMachineThread.Join(1000); // 1 Second
                    _StateMachineThread = null;
                }
            }
            catch (ObjectDisposedException e)
            {
                _Log?.Error($"OnStopPlugin - Received a ObjectDisposedException stopping the StateMachineMain {e}");
                _Log?.Trace(e.ToString());
            }
            catch (ThreadStateException e)
            {
                _Log?.Error($"OnStopPlugin - Received a ThreadStateException stopping the StateMachineMain {e}");
                _Log?.Trace(e.ToString());
            }
            catch (Exception e)
            {
                _Log?.Error($"OnStopPlugin - {e}");
                _Log?.Trace(e.ToString());
            }
        }
        public void Dispose()
        {
            // Follows the usual dispose pattern; the finalizer is suppressed because everything
            // owned is released in Dispose(true).
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Normal path: Start, then Initialize, then ConnectToPeer on ReadyForPluginToIpcSetup.
        /// PeerConnected leads to WireDynamicProxyToPlugin, then Running, and PeerDisconnected
        /// leads to PeerConnectionLost. From there, ReconnectToPeer returns to ConnectToPeer and
        /// RemotePluginNotAvailable goes to WaitingForRemotePlugins. Failure path:
        /// MissingIPluginManagement or DynamicProxyWireUpFailure leads to
        /// MissingIRemotePluginManager, and its Restart returns to Initialize. Any trigger not
        /// permitted in the current state goes to UnhandledTriggerAction.
        /// </summary>
        private void ConfigureStateMachine()
        {
            _StateMachine.OnTransitionCompleted(OnTransitionAction);
            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.Start)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.Initialize, DynamicPluginStateMachineDefinitions.DynamicPluginStates.Initialize)
                ;

            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.Initialize)
                .OnEntry(Initialize)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.MissingIPluginManagement, DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.ReadyForPluginToIpcSetup, DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer)
                ;

            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager)
                .OnEntry(MissingIRemotePluginManagerEntry)
                .OnExit(MissingIRemotePluginManagerExit)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.Restart, DynamicPluginStateMachineDefinitions.DynamicPluginStates.Initialize)
                ;

            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer)
                .OnEntry(ConnectToPeerOnEntry).OnExit(ConnectToPeerOnExit)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.PeerConnected, DynamicPluginStateMachineDefinitions.DynamicPluginStates.WireDynamicProxyToPlugin)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable, DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure, DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager)
                ;
            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.WireDynamicProxyToPlugin)
                .OnEntry(WireDynamicProxyToPluginOnEntry).OnExit(WireDynamicProxyToPluginOnExit)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.Running, DynamicPluginStateMachineDefinitions.DynamicPluginStates.Running)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable, DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure, DynamicPluginStateMachineDefinitions.DynamicPluginStates.MissingIRemotePluginManager)
                ;

            // Left only when the plugin manager reports that this plugin has been published.
            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins)
                .OnEntry(WaitingForRemotePluginsOnEntry)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginPublished, DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer)
                ;

            // Left only on PeerDisconnected; an RPC loss reported while Running is only logged.
            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.Running)
                .OnEntry(RunningOnEntry)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.PeerDisconnected, DynamicPluginStateMachineDefinitions.DynamicPluginStates.PeerConnectionLost)
                ;

            _StateMachine.Configure(DynamicPluginStateMachineDefinitions.DynamicPluginStates.PeerConnectionLost)
                .OnEntry(PeerConnectionLostOnEntry)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.ReconnectToPeer, DynamicPluginStateMachineDefinitions.DynamicPluginStates.ConnectToPeer)
                .Permit(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable, DynamicPluginStateMachineDefinitions.DynamicPluginStates.WaitingForRemotePlugins)
                ;
        }

        /// <summary>
        /// Registered through OnUnhandledTrigger; it only logs, and the state stays unchanged.
        /// </summary>
        private void UnhandledTriggerAction(DynamicPluginStateMachineDefinitions.DynamicPluginStates state,
            DynamicPluginStateMachineDefinitions.Triggers trigger)
        {
            _Log?.Warning($"UnhandledTriggerAction - DynamicPluginStates {state}, Triggers {trigger}");
        }

        /// <summary>
        /// Entry action of Initialize, which runs again after every Restart. It queues
        /// MissingIPluginManagement when no manager is found and ReadyForPluginToIpcSetup once the
        /// events are subscribed.
        /// </summary>
        private void Initialize()
        {
            // Plugin Manager is the pipe that gets wired up externally.
            // If it is missing there is no chance we can succeed.

            var agentPlugins = _Agent.FindPluginByType(typeof(IRemotePluginManager));
            if (agentPlugins == null)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.MissingIPluginManagement);
                return;
            }

            var persistentPlugin = agentPlugins as RemoteManagementAccessor;
            // The manager is requested per plugin id.
            RemotePluginManager = persistentPlugin.GetPluginManagement(_PluginId);
            if (RemotePluginManager == null)
            {
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.MissingIPluginManagement);
                return;
            }

            // May be called multiple times if we never succeed to connect.
            // Do not double up the event handlers each time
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

            // Queued only after all six events are subscribed, so no manager event is missed once
            // ConnectToPeer starts.
            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.ReadyForPluginToIpcSetup);
        }
        
        /// <summary>
        /// Also available to derived classes as a guard for their own calls while the remote side
        /// is down.
        /// </summary>
        protected void ThrowIfPluginUnavailable()
        {
            if (_PluginUnavailable)
            {
                throw new InvalidOperationException("Currently the plugin is unavailable");
            }
        }

        /// <summary>
        /// Hooks each given event on the proxy held in fieldInfo to a handler on this plugin.
        /// Example: pluginInterface IBmc with event PowerChanged needs a public event PowerChanged
        /// on the plugin class and a non-public instance method IBmc_PowerChanged. The method is
        /// searched on the concrete type, or on BaseDynamicAgentPlugin for the condition interface.
        /// If the method's signature does not match the event's handler type, CreateDelegate
        /// throws, and the caller turns that into DynamicProxyWireUpFailure.
        /// </summary>
        private void WireUpEvent(EventInfo[] eventInfos, FieldInfo fieldInfo, Type pluginInterface, Type realInterface = null)
        {
            // Note: `fieldValue` is an instance of pluginInterface.
            // Nothing will happen if pluginInterface doesn't have the event
            if (eventInfos == null)
            {
                return;
            }
            if (eventInfos.Length == 0)
            {
                // Don't log here because a lot of interfaces have no events
                return;
            }
            if (fieldInfo == null)
            {
                return;
            }
            if (pluginInterface == null)
            {
                return;
            }

            // Let's say pluginInterface is named IBmc
            // For each of BMC's events
            foreach (EventInfo eventInfo in eventInfos)
            {
                // The plugin author must create a handler called
                // IBmc_EventName(object, EventArgs).  Make sure it exists.
                if (GetType().GetEvent(eventInfo.Name) == null)
                {
                    // GetEvent without binding flags finds only public events, including inherited
                    // public ones such as PluginConditionChangeHandler.
                    _Log?.Warning($"WireUpEvent - The event {eventInfo.Name} does not exist in the plugin");
                    continue;
                }
                // Get the value of pluginPlugin.<DynamicProxy>
                object fieldValue = fieldInfo.GetValue(this);
                // Read back after the caller's SetValue, so this is the remote proxy the event is
                // added to.
                if (fieldValue == null)
                {
                    _Log?.Warning($"WireUpEvent - The fieldValue containing event {eventInfo.Name} does not exist in the plugin");
                    continue;
                }
                Type type = GetType();
                MethodInfo eventForwardMethodInfo;
                // The condition interface may arrive as the exposed interface itself or as a
                // subinterface (realInterface). Either way, its handler lives in this base class,
                // which the concrete type's lookup of non-public methods cannot see.
                if (ReferenceEquals(pluginInterface, typeof(IFrameworkPluginConditionNotification)))
                {
                    if (type.BaseType != null && ReferenceEquals(type.BaseType,typeof(BaseDynamicAgentPlugin)))
                    {
                        // Lookup IBmc_EventName in BaseDynamicAgentPlugin
                        _Log?.Info("WireUpEvent - Wiring to event named " + pluginInterface.Name + '_' + eventInfo.Name + " in BaseType");
                        eventForwardMethodInfo =
                            type.BaseType.GetMethod(pluginInterface.Name + "_" + eventInfo.Name,
                                BindingFlags.Instance | BindingFlags.NonPublic);
                    }
                    else
                    {
                        _Log?.Error("WireUpEvent - Dynamic plugin does not have a base type of type BaseDynamicAgentPlugin");
                        continue;
                    }
                }
                else if (ReferenceEquals(realInterface, typeof(IFrameworkPluginConditionNotification)))
                {
                    if (type.BaseType != null && ReferenceEquals(type.BaseType, typeof(BaseDynamicAgentPlugin)))
                    {
                        // Lookup IBmc_EventName in BaseDynamicAgentPlugin
                        _Log?.Info("WireUpEvent - Wiring to event named " + realInterface.Name + '_' + eventInfo.Name + " in BaseType");
                        eventForwardMethodInfo =
                            type.BaseType.GetMethod(realInterface.Name + "_" + eventInfo.Name,
                                BindingFlags.Instance | BindingFlags.NonPublic);
                    }
                    else
                    {
                        _Log?.Error("WireUpEvent - Dynamic plugin does not have a base type of type BaseDynamicAgentPlugin");
                        continue;
                    }
                }
                else
                {
                    // Lookup IBmc_EventName in the current plugin
                    _Log?.Info("WireUpEvent - Wiring to event named " + pluginInterface.Name + '_' + eventInfo.Name + " in current Type");
                    eventForwardMethodInfo =
                        type.GetMethod(
                            pluginInterface.Name + "_" + eventInfo.Name,
                            BindingFlags.Instance | BindingFlags.NonPublic);
                }
                // A missing handler skips only this event; the rest of the interface is still
                // hooked.
                if (eventForwardMethodInfo == null)
                {
                    _Log?.Warning($"WireUpEvent - The eventForwardMethodInfo containing event {eventInfo.Name} does not exist in the plugin");
                    continue;
                }

                // Binds the handler to this instance, so events raised by the proxy run on the
                // plugin object.
                Delegate eventForwardDelegate = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, eventForwardMethodInfo);
                // Take the earlier example and do this:
                //
                // someInstanceOfBmc += new System.EventHandler(this.IBmc_EventName)
                //
                eventInfo.AddEventHandler(fieldValue, eventForwardDelegate);
                _Log?.Info("WireUpEvent - Hooked up event " + eventInfo.Name);

                // Recorded only after an event was actually hooked. From then on,
                // CurrentConditionAsync forwards to this proxy.
                if (ReferenceEquals(pluginInterface, typeof(IFrameworkPluginConditionNotification)) 
                    || (realInterface != null && ReferenceEquals(realInterface, typeof(IFrameworkPluginConditionNotification))))
                {
                    // The plugin also supports IFrameworkPluginConditionNotification
                    // so route things properly if such a notification occurs.
                    _WiredUpIFrameworkPluginConditionNotification = true;
                    _IFrameworkPluginConditionNotification = fieldValue as IFrameworkPluginConditionNotification;
                    _Log?.Info($"WireUpEvent - The {nameof(_WiredUpIFrameworkPluginConditionNotification)} has been set to true");
                }
            }
        }
        /// <summary>
        /// Elapsed runs on a pool thread, so the handler only queues the trigger for the state
        /// machine thread.
        /// </summary>
        private void OnRestartTriggerEvent(object sender, ElapsedEventArgs e)
        {
            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.Restart);
        }
        /// <summary>
        /// Callable from any thread. Several Sets before a wait collapse into one signal, but
        /// StateMachineMain drains the whole queue after each wake-up, so no queued trigger is
        /// dropped.
        /// </summary>
        private void QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers trigger)
        {
            lock (_StateMachineTriggerQueue)
            {
                _StateMachineTriggerQueue.Enqueue(trigger);
            }
            _StateMachineTrigger.Set();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We catch types inside")]
        internal void StartRestartTrigger(int interval)
        {
            // Stopping first restarts the countdown from the new interval. An interval of zero or
            // less makes Interval throw ArgumentException, which is logged here.
            try
            {
                _RestartTriggerTimer.Stop();
                _RestartTriggerTimer.Interval = interval;
                _RestartTriggerTimer.Start();
            }
            catch (ArgumentException e)
            {
                _Log?.Error($"StartRestartTrigger - ArgumentException starting the _RestartTriggerTimer");
                _Log?.Trace(e.ToString());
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
        /// RemotePluginNotAvailable is accepted only in ConnectToPeer, WireDynamicProxyToPlugin and
        /// PeerConnectionLost; in other states it is logged as unhandled.
        /// </summary>
        private void PluginManagement_OnRpcSystemUnavailable(object sender, EventArgs e)
        {
            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
        }
        private void PluginManagement_OnRemotePluginPublished(object sender, PublishedPluginInfo e)
        {
            // The manager reports every plugin, so only events for this plugin's id are turned
            // into triggers.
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
            // Events from other peers, or those before ConnectToPeer has stored CurrentPluginInfo,
            // are ignored.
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

        /// <summary>
        /// Runs on the state machine thread after each transition; StateChangedEvent subscribers
        /// run synchronously there and delay the next trigger.
        /// </summary>
        private void OnTransitionAction(StateMachine<DynamicPluginStateMachineDefinitions.DynamicPluginStates, DynamicPluginStateMachineDefinitions.Triggers>.Transition obj)
        {
            _Log?.Verbose($"OnTransitionAction - Transitioned from {obj.Source} to {obj.Destination} because of {obj.Trigger}");
            StateChangedEvent?.Invoke(this, obj.Destination);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path releases anything; a call with disposing false does
            // nothing.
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
            // Stopping comes before the handles are disposed, because OnStopPlugin still signals
            // _StateMachineTrigger.
            OnStopPlugin();
            _OnStartPluginTrigger?.Dispose();
            _StateMachineTrigger?.Dispose();
            _RestartTriggerTimer?.Dispose();
            _SetupRpCancellationTokenSource?.Dispose();
        }
    }
}
