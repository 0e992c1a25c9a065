/*
 * Runs the entry and exit actions of the plugin's connection states. Connecting and wiring are
 * moved onto pool tasks so the state machine thread never waits on RPC. Those tasks report back
 * only by queueing triggers through QueueTrigger. The connect task stores CurrentPluginInfo, and
 * the wiring task then reads it to set the derived class's proxy fields and hook their events.
 * Both tasks share _SetupRpCancellationTokenSource, which is created anew on each entry and
 * cancelled on exit. The other entry actions set _PluginUnavailable, raise
 * PluginConditionChangeHandler, or release OnStartPlugin's wait through SetOnStartPluginTrigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Newtonsoft.Json.Linq;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public partial class BaseDynamicAgentPlugin
    {
        /// <summary>
        /// Entry action of ConnectToPeer. The outcome comes back only as a queued trigger.
        /// PeerConnected is queued when the publisher is already connected.
        /// RemotePluginNotAvailable is queued when the plugin is not published or RPC is not ready.
        /// DynamicProxyWireUpFailure is queued for any other exception. When a connect request is
        /// sent instead, nothing is queued here; PluginManagement_OnPeerConnected queues
        /// PeerConnected once the manager reports that peer.
        /// </summary>
        private void ConnectToPeerOnEntry()
        {
            // A fresh source is needed on each entry, because the exit action cancels the previous
            // one and a cancelled source stays cancelled.
            _SetupRpCancellationTokenSource = new CancellationTokenSource();
            // The token given to Task.Run only stops the task from starting if exit has already
            // cancelled it. Once the lambda runs, only RequestConnectToPeer receives the token.
            Task.Run(async () =>
            {
                try
                {
                    // Cleared for the new connection. WireUpEvent sets it again once the
                    // condition-notification events are hooked, and until then
                    // CurrentConditionAsync answers from local flags.
                    _WiredUpIFrameworkPluginConditionNotification = false;
                    var pluginAvailable = await RemotePluginManager.IsPluginAvailableAsync(_PluginId);
                    if (pluginAvailable)
                    {
                        PublishedPluginInfo current = await RemotePluginManager.GetPluginInfoAsync(_PluginId);
                        // Later steps depend on this value. WireDynamicProxyToPluginOnEntry reads
                        // its exposed interfaces, and the peer connected/disconnected handlers
                        // compare against its PublishingAgentInformation.
                        CurrentPluginInfo = current;
                        // We have a winner!!
                        if (RemotePluginManager.IsPeerConnected(CurrentPluginInfo.PublishingAgentInformation))
                        {
                            QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.PeerConnected);
                        }
                        else
                        {
                            // The answer arrives later as the manager's PeerConnectedEvent rather
                            // than as a return value.
                            RemotePluginManager.RequestConnectToPeer(CurrentPluginInfo.PublishingAgentInformation, _SetupRpCancellationTokenSource.Token);
                        }
                    }
                    else
                    {
                        QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                    }
                }
                catch (InvalidOperationException e)
                {
                    // This exception is treated as "not ready yet". RemotePluginNotAvailable moves
                    // the machine to WaitingForRemotePlugins, which leaves again on
                    // RemotePluginPublished.
                    _Log?.Error($"ConnectToPeerOnEntry - {nameof(InvalidOperationException)} occured: {e}");
                    _Log?.Info($"ConnectToPeerOnEntry - Looks like RPC is not completely setup yet.");
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
                catch (PluginGuidNotFoundException e)
                {
                    // An unpublished plugin takes the same path as an unready RPC system: wait for
                    // RemotePluginPublished.
                    _Log?.Error($"ConnectToPeerOnEntry - {nameof(PluginGuidNotFoundException)} occured: {e}");
                    _Log?.Info($"ConnectToPeerOnEntry - Looks like plugin \"{_PluginId}\" has not been published yet.");
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
                catch (Exception e)
                {
                    // DynamicProxyWireUpFailure leads to MissingIRemotePluginManager, whose timer
                    // re-runs Initialize after MissingIPluginManagementRetrySeconds.
                    _Log?.Error($"ConnectToPeerOnEntry - Unexpected exception while trying to connect to peer!!");
                    _Log?.Trace(e.ToString());
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure);
                }

            }, _SetupRpCancellationTokenSource.Token);
        }


        /// <summary>
        /// Cancels the token of the running setup task. A trigger the task has already queued is
        /// still fired, and it is only logged if the new state does not permit it.
        /// </summary>
        private void ConnectToPeerOnExit()
        {
            _SetupRpCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Entry action of WireDynamicProxyToPlugin. For each exposed interface it asks RPC for a
        /// proxy and stores it in the derived class's private field, using the name from
        /// ProxyFieldNameFromType. It then hooks the interface's events, and those of its
        /// subinterfaces, onto handler methods through WireUpEvent. Running is queued once the loop
        /// ends, even when some interfaces were skipped.
        /// </summary>
        private void WireDynamicProxyToPluginOnEntry()
        {
            _SetupRpCancellationTokenSource = new CancellationTokenSource();

            Task.Run(async () =>
            {
                // Exit cancels this token. ThrowIfCancellationRequested then ends the loop between
                // interfaces, and the OperationCanceledException queues nothing, as the state has
                // been left and a trigger would reach the next one.
                CancellationToken cancellationToken = _SetupRpCancellationTokenSource.Token;
                try
                {
                    // Names that cannot be resolved to local types come back through missingNames;
                    // they are only logged and do not stop the wiring.
                    var exposedInterfaces = CurrentPluginInfo.GetExposedInterfaceTypes(out var missingNames, _Log);
                    exposedInterfaces = exposedInterfaces.RemoveTypesThatAreInherited();
                    // Sorting with TypeSorter.CompareTypesByFullName fixes the loop order, which
                    // decides which parent interface first claims a shared subinterface in
                    // hookedUpTypes.
                    exposedInterfaces.Sort(TypeSorter.CompareTypesByFullName);
                    if (missingNames.Any())
                    {
                        _Log?.Warning($"WireDynamicProxyToPluginOnEntry - The type " + string.Join(", ", missingNames.ToArray()) + " were not found");
                    }

                    // Use hashset so we don't hook up the same thing twice
                    HashSet<Type> hookedUpTypes = new HashSet<Type>();
                    foreach (Type exposedInterface in exposedInterfaces)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        object dynamicProxy = null;
                        try
                        {
                            // A null proxy or a DynamicInterfaceProxyException skips only this
                            // interface; the rest are still wired.
                            dynamicProxy = await RemotePluginManager.GetInterfaceAsync(exposedInterface, CurrentPluginInfo);
                            if (dynamicProxy == null)
                            {
                                _Log?.Warning($"{nameof(WireDynamicProxyToPluginOnEntry)} - The interface {exposedInterface} could not be found in the RPC");
                                continue;
                            }
                        }
                        catch (DynamicInterfaceProxyException e)
                        {
                            _Log?.Error($"WireDynamicProxyToPluginOnEntry - Failed to retreive a dynamic proxy for interface \"{exposedInterface.FullName}\"!!");
                            _Log?.Trace(e.ToString());
                            // continue with the next
                            continue;
                        }

                        Type type = GetType();
                        // Reflection with NonPublic on the concrete type does not return private
                        // fields declared in base classes. So the proxy field must be declared on
                        // the concrete plugin class itself.
                        string name = exposedInterface.ProxyFieldNameFromType();
                        FieldInfo fieldInfo = null;
                        // The condition-notification proxy goes into this base class's own private
                        // field instead. That field is found only when the concrete plugin derives
                        // directly from BaseDynamicAgentPlugin; with an intermediate class between
                        // them, the lookup is skipped and only logged.
                        if (ReferenceEquals(exposedInterface, typeof(IFrameworkPluginConditionNotification)))
                        {
                            if (type.BaseType != null && ReferenceEquals(type.BaseType,typeof(BaseDynamicAgentPlugin)))
                            {
                                fieldInfo = type.BaseType.GetField("_IFrameworkPluginConditionNotification",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
                            }
                            else
                            {
                                _Log?.Error("WireDynamicProxyToPluginOnEntry - Dynamic plugin does not have a base type of type BaseDynamicAgentPlugin");
                            }
                        }
                        else
                        {
                            fieldInfo = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                        }
                        // Without a field there is nowhere to store the proxy, so this interface's
                        // events are not hooked either.
                        if (fieldInfo == null)
                        {
                            _Log?.Warning($"{nameof(WireDynamicProxyToPluginOnEntry)} - The field {name} does not exist in the plugin");
                            continue;
                        }
                        // Change the proxy object to point to the remote implementation
                        fieldInfo.SetValue(this, dynamicProxy);
                        _Log?.Info($"WireDynamicProxyToPluginOnEntry - Updated field {name}");
                        
                        // Hookup events
                        EventInfo[] eventInfos = exposedInterface.GetEvents();
                        // GetEvents on an interface type returns only the events declared on that
                        // interface, not those of the interfaces it extends, hence the
                        // subinterface loop below.
                        WireUpEvent(eventInfos, fieldInfo, exposedInterface);

                        // Hookup subinterface events, if needed.
                        Type[] subInterfaces = exposedInterface.GetInterfaces();
                        // Example: exposed [IA, IB] where IA extends IB. While handling IA, IB is
                        // exposed, so its proxy is requested. If RPC returns one, IB is skipped
                        // here and gets its own pass. If RPC returns null or throws, IB's events
                        // are hooked on IA's field and IB is recorded. A subinterface that is not
                        // exposed is always hooked through the first parent that lists it.
                        foreach (Type subInterface in subInterfaces)
                        {
                            if (hookedUpTypes.Contains(subInterface))
                            {
                                // Subinterface already hooked up
                                continue;
                            }
                            if (exposedInterfaces.Contains(subInterface))
                            {
                                // The subinterface is exposed as well; only attach it here
                                // when the proxy is not available over RPC.
                                object specializedDynamicProxy = null;
                                try
                                {
                                    specializedDynamicProxy = await RemotePluginManager.GetInterfaceAsync(subInterface, CurrentPluginInfo);
                                }
                                catch (DynamicInterfaceProxyException)
                                {
                                    specializedDynamicProxy = null;
                                }

                                if (specializedDynamicProxy != null)
                                {
                                    continue;
                                }

                                _Log?.Info($"{nameof(WireDynamicProxyToPluginOnEntry)} - SubType {subInterface.Name} was not available over RPC attaching the parent type {exposedInterface.Name}");
                            }

                            hookedUpTypes.Add(subInterface);
                            // exposedInterface supplies the prefix of the handler name, so
                            // subinterface events look for ParentName_EventName. subInterface is
                            // passed as realInterface so a condition-notification subinterface is
                            // routed to the base class handler.
                            WireUpEvent(subInterface.GetEvents(), fieldInfo, exposedInterface, subInterface);
                        }
                    }
                    // Reached only after every interface has been visited, whether wired or
                    // skipped.
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.Running);
                }
                catch (DynamicInterfaceProxyException e)
                {
                    _Log?.Error($"WireDynamicProxyToPluginOnEntry - Failed to retreive a dynamic proxy!!");
                    _Log?.Trace(e.ToString());
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure);
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException here is taken as loss of the RPC link, and the
                    // machine goes to WaitingForRemotePlugins.
                    _Log?.Info($"WireDynamicProxyToPluginOnEntry - Looks like the RPC was lost...");
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The when filter limits this quiet path to this task's own token. Any other
                    // OperationCanceledException falls through to the general catch and queues
                    // DynamicProxyWireUpFailure.
                    _Log?.Info($"WireDynamicProxyToPluginOnEntry - Wiring was cancelled as the state was left.");
                }
                catch (Exception e)
                {
                    _Log?.Error($"WireDynamicProxyToPluginOnEntry - Unexpected exception while trying to wire up Dynamic Plugin!!");
                    _Log?.Trace(e.ToString());
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.DynamicProxyWireUpFailure);
                }
            },_SetupRpCancellationTokenSource.Token);
        }

        /// <summary>
        /// Stops the wiring loop at its next interface if the state is left first.
        /// </summary>
        private void WireDynamicProxyToPluginOnExit()
        {
            _SetupRpCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Releases OnStartPlugin's wait, so startup does not block for the whole configured
        /// timeout while no publisher exists.
        /// </summary>
        private void WaitingForRemotePluginsOnEntry()
        {
            SetOnStartPluginTrigger();
        }

        /// <summary>
        /// Also releases the startup wait, then arms the one-shot restart timer. With 30 seconds
        /// the interval is 30000 ms. When it elapses, OnRestartTriggerEvent queues Restart, which
        /// leads back to Initialize.
        /// </summary>
        private void MissingIRemotePluginManagerEntry()
        {
            SetOnStartPluginTrigger();
            StartRestartTrigger((int)TimeSpan.FromSeconds(MissingIPluginManagementRetrySeconds).TotalMilliseconds);
        }

        private void MissingIRemotePluginManagerExit()
        {
            // Clears a pending countdown when the state is left; the timer has AutoReset off, so
            // each start fires at most once.
            StopRestartTrigger();
        }

        /// <summary>
        /// The plugin counts as available only from here. PluginConditionChangeHandler is raised
        /// after the flag changes, so handlers that call CurrentConditionAsync see the new state.
        /// </summary>
        private void RunningOnEntry()
        {
            _PluginUnavailable = false;
            SetOnStartPluginTrigger();
            _Log?.Trace("RunningOnEntry - Letting everyone know about PluginConditionChangeHandler state change");
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
        }

        private void PeerConnectionLostOnEntry()
        {
            // Set before the event is raised, so listeners asking CurrentConditionAsync get
            // PluginUnavailableCondition rather than the disconnected proxy.
            _PluginUnavailable = true;
            _Log?.Trace("PeerConnectionLostOnEntry - Letting everyone know about PluginConditionChangeHandler state change");
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
            // If RP is not available go to the out of service state
            // If it is available start going through the reconnect

            if (!RemotePluginManager.RpcSystemAvailable)
            {
                // With no RPC system there is no point checking the plugin, so the machine goes
                // straight to WaitingForRemotePlugins.
                QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                return;
            }
            // The availability check runs off the state machine thread; its result queues either
            // ReconnectToPeer or RemotePluginNotAvailable, as does a check that fails.
            Task.Run(async () =>
            {
                try
                {
                    if (await RemotePluginManager.IsPluginAvailableAsync(_PluginId))
                    {
                        // Publisher should reconnect to the subscriber
                        QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.ReconnectToPeer);
                    }
                    else
                    {
                        QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                    }
                }
                catch (Exception e)
                {
                    _Log?.Error($"PeerConnectionLostOnEntry - Exception while checking the plugin's availability: {e}");
                    QueueTrigger(DynamicPluginStateMachineDefinitions.Triggers.RemotePluginNotAvailable);
                }
            });
        }

        /// <summary>
        /// _OnStartPluginTrigger is an AutoResetEvent. Set releases OnStartPlugin if it is waiting;
        /// otherwise the signal stays set until the next wait consumes it. Calling this from
        /// several entry actions therefore never blocks.
        /// </summary>
        private void SetOnStartPluginTrigger()
        {
            _OnStartPluginTrigger.Set();
            OnStartPluginTriggerEvent?.Invoke(this, EventArgs.Empty);
        }

    }
}
