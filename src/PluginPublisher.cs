/*
 * Runs a dedicated thread that, each time it is signalled, asks the agent for IAgentPlugin
 * instances, builds a PublishedPluginInfo for those carrying PublishedInterfaceAttribute, and
 * publishes through IPluginManagement the ones listed in the agent config's PluginsToPublish.
 * Signals come from the RPC system becoming available, from config update notifications and once
 * at startup. A pass does nothing while RpcSystemAvailable is false, and it skips plugins that are
 * already available. Dispose unsubscribes, wakes the thread so it exits, and joins it before
 * releasing its references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public class PluginPublisher : IDisposableObservable
    {

        private Torritix.Client.Framework.Interfaces.IAgent _Agent;
        private IPluginManagement _PluginManagement;
        private Torritix.Client.Framework.Common.ILog _Logger;
        private Thread _fAndPThread;
        private readonly AutoResetEvent _FandPThreadTrigger;
        /// <summary>
        /// Set only by Dispose; the thread reads it after every wake-up and at the end of each
        /// pass.
        /// </summary>
        private bool _abort;

        public PluginPublisher(Torritix.Client.Framework.Interfaces.IAgent agent,
            IPluginManagement pluginManagement,
            Torritix.Client.Framework.Common.ILog logger)
        {
            Requires.NotNull(agent, nameof(agent));
            Requires.NotNull(pluginManagement, nameof(pluginManagement));

            _Agent = agent;
            _PluginManagement = pluginManagement;
            // The logger is not checked; the log calls below use the null-conditional operator, so
            // a null logger is tolerated there.
            _Logger = logger;

            // Starts signalled, so a first pass runs at once for an RPC system that is already
            // available; without it that pass is skipped, and the RPC system or a config update
            // raises the next signal.
            _FandPThreadTrigger = new AutoResetEvent(true);

            _Agent.AgentNotificationsEventHandler += OnAgentNotificationsEventHandler;
            this._PluginManagement.RpcSystemAvailableEvent += this.OnRpcSystemAvailableEvent;


            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // Dispose ends its loop.
            this._fAndPThread = new Thread(FindAndPublishPugins);
            this._fAndPThread.Start();
        }

        private void OnRpcSystemAvailableEvent(object sender, EventArgs e)
        {
            // AutoResetEvent holds a single signal, so several Set calls before the thread waits
            // again cause only one extra pass.
            _FandPThreadTrigger.Set();
        }

        private void OnAgentNotificationsEventHandler(object sender, AgentNotification e)
        {
            // Only AgentConfigUpdated starts a pass; other notifications are ignored.
            switch (e)
            {
                case AgentNotification.AgentConfigUpdated:
                    _FandPThreadTrigger.Set();
                    break;
            };
        }

        private void FindAndPublishPugins()
        {
            do
            {
                _FandPThreadTrigger.WaitOne();

                // Checked right after waking, so the signal raised by Dispose ends the loop
                // without another scan.
                if (_abort)
                    break;

                if (this._PluginManagement.RpcSystemAvailable == false)
                {
                    _Logger?.Trace($"Rpc System is not Available. Can't publish plugins...");
                    // continue goes to the while check and back to waiting, so nothing is scanned
                    // until the next signal.
                    continue;
                }

                List<LocalPublishedPlugin> pluginsToPublish = new List<LocalPublishedPlugin>();

                try
                {
                    // A null result from FindPluginsByType is treated as no plugins.
                    _Agent.FindPluginsByType(typeof(IAgentPlugin))?.ForEach(p =>
                    {
                        if (!(p is IAgentPlugin agentPlugin)) return;
                        var publishInterface =
                            agentPlugin.GetType().GetAttribute<PublishedInterfaceAttribute>(false);
                        // Plugins without the attribute, or whose attribute lists no interface
                        // types, are not published.
                        if (publishInterface != null && publishInterface.PublishedInterfaceTypes.Length > 0)
                        {
                            var pluginInfo = agentPlugin.GetAgentPluginInfo();
                            var pluginBrief = new PublishedPluginInfo
                            {
                                PluginId = pluginInfo.PluginGuid,
                                PluginName = pluginInfo.PluginName,
                                APIVersion = pluginInfo.PluginApiVersion,
                                Description = pluginInfo?.PluginDescription,
                                AssemblyName = agentPlugin.GetType().Assembly.FullName,
                                FileVersion = pluginInfo.PluginVersion,
                                ClassName = agentPlugin.GetType().Name
                            };

                            var publisher = agentPlugin.GetType().GetAttribute<PublisherAttribute>(false);
                            pluginBrief.PublisherName = publisher?.Name;
                            pluginBrief.PublisherWebsite = publisher?.Website;
                            pluginBrief.PublisherSupport = publisher?.Support;

                            // Each published interface is recorded twice: its assembly-qualified
                            // name in ExposedTypesFQN, and its full name as the key for the list
                            // from GetAllTypes.
                            foreach (var type in publishInterface.PublishedInterfaceTypes)
                            {
                                pluginBrief.ExposedTypesFQN.Add(type.AssemblyQualifiedName);
                                pluginBrief.AllImplementedTypes.Add(type.FullName, type.GetAllTypes());
                            }

                            // An info that fails IsValid is logged and dropped, while the other
                            // plugins in the scan still go ahead.
                            if (pluginBrief.IsValid(_Logger))
                                pluginsToPublish.Add(new LocalPublishedPlugin(pluginBrief, agentPlugin));
                            else
                                _Logger?.Error($"FindAndPublishPugins - Invalid PublishedPluginInfo object has been generated from the attributes");
                        }
                    });
                }
                catch (Exception e)
                {
                    // A failure during the scan stops it there, but plugins already added to the
                    // list are still published below.
                    _Logger?.Error(e);
                }

                pluginsToPublish.ForEach(pair =>
                {
                    try
                    {
                        // Wait blocks this thread until the task ends, so plugins are checked and
                        // published one at a time and task faults arrive as AggregateException.
                        Task.Run(async () =>
                        {
                            // The config list is read for each plugin and RPC availability is
                            // checked again, because either can change while earlier plugins are
                            // being published.
                            var plugins2Publish = (_Agent.AgentConfig as IUnifiedAgentConfig)?.PluginsToPublish;
                            if (this._PluginManagement.RpcSystemAvailable == false)
                            {
                                _Logger?.Trace($"Rpc System is not Available. Can't publish plugins..");
                                return;
                            }
                            else if (await _PluginManagement.IsPluginAvailableAsync(pair.PluginInfo.PluginId) == true)
                            {
                                _Logger?.Trace($"Plugin {pair.PluginInfo.PluginId} already published.");
                                return;
                            }
                            else if (plugins2Publish == null || !plugins2Publish.Contains(pair.PluginInfo.PluginId))
                            {
                                // A null PluginsToPublish publishes nothing; for example, a plugin
                                // whose id is in the list and is not yet available is published,
                                // and any other plugin is skipped.
                                _Logger?.Trace($"Plugin {pair.PluginInfo.PluginId} is not in the {nameof(plugins2Publish)} list or null.");
                                return;
                            }
                            else
                            {
                                _Logger?.Info($"Publishing {pair.PluginInfo.PluginId}");
                                await _PluginManagement.PublishPluginAsync(pair.PluginInfo, pair.Plugin);
                            }
                        }).Wait();
                    }
                    catch (AggregateException ae)
                    {
                        _Logger?.Error(ae);
                    }
                    catch (Exception e)
                    {
                        _Logger?.Error(e);
                    }
                });

            } while (_abort == false);
        }

        public bool IsDisposed { get; private set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    _Agent.AgentNotificationsEventHandler -= OnAgentNotificationsEventHandler;
                    this._PluginManagement.RpcSystemAvailableEvent -= this.OnRpcSystemAvailableEvent;
                    // The flag is set before the signal so the woken thread sees it and exits
                    // instead of scanning.
                    this._abort = true;
                    this._FandPThreadTrigger.Set();
                    // Waits for a pass that is still publishing, so it does not read the fields
                    // that are nulled below.
                    this._fAndPThread.Join();
                    this._fAndPThread = null;
                    // The event is disposed only after Join, once the thread can no longer be
                    // waiting on it.
                    this._FandPThreadTrigger.Dispose();
                    this._Agent = null;
                    this._PluginManagement = null;
                    _Logger = null;
                }

                // Set even when disposing is false, so a second Dispose call does nothing.
                IsDisposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
