/*
 * Builds one sub-agent and its own host. The constructor fills in the agent's config, host,
 * logger, pipe settings and details, then adds this object to the plugin manager of that host. The
 * host and the base class share one UnifiedAgentConfig, so both see the same PluginsToPublish
 * list. Start only forwards to the base. Dispose stops the host's plugins before the base class
 * tears itself down.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Host;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Example
{
    /// <summary>
    /// A sub-agent as its host holds it: the host (<see cref="Host"/>) keeps this object as its
    /// remote plugin manager, and <see cref="Start"/> connects it to the unifying agent.
    /// </summary>
    public sealed class ExampleAgent : RemoteClientBase<IFrameworkPlugin>
    {
        public ExampleAgent(string name, string elevatedPipeName, string unelevatedPipeName, string dataDirectory,
            List<Guid> pluginsToPublish)
        {
            // This one object goes both to the Agent and to UnifiedAgentConfig below, so the host
            // and the base class read the same settings.
            var config = new UnifiedAgentConfig
            {
                ConnectionTimeout = 2000,
                WaitTimeForDynamicPluginStart = 10,
                PluginsToPublish = pluginsToPublish
            };
            // The registry path ends in the agent's name, so agents built with different names get
            // different paths.
            Host = new Agent(dataDirectory, $@"SOFTWARE\RemotePluginExample\{name}", config);
            Logger = Host.CreateLog(name);
            UnifiedAgentConfig = config;
            PluginManager = Host.PluginManager;
            UnifiedAgentSettings = new UnifiedAgentSettings
            {
                ElevatedPipeName = elevatedPipeName,
                UnelevatedPipeName = unelevatedPipeName,
                CertificateStoreName = "RemotePluginExample",
                DTHRegistryPath = Host.RegPathAppProduct
            };
            // Id and PeerPipeName come from new GUIDs on every construction, so two agents in one
            // process never share them. The "N" format gives 32 hex digits without hyphens.
            AgentDeets = new AgentDeets
            {
                Id = Guid.NewGuid(),
                Name = name,
                PeerPipeName = "peer-" + Guid.NewGuid().ToString("N"),
                Elevated = true,
                SessionId = 1,
                RPMVersion = "1.2"
            };
            ApplicationSettings = new ApplicationSettings(new LogSettings());
            // Adds this object to its own host's plugin manager. PluginManager was taken from the
            // same host above.
            Host.PluginManager.AddPlugin(this);
        }

        public Agent Host { get; }

        /// <summary>
        /// Hides the inherited Start with a public method that only forwards to it, so Program can
        /// start the agent.
        /// </summary>
        public new void Start() => base.Start();

        protected override DynamicPluginGenerator CreateDynamicPluginGenerator() =>
            new DynamicPluginGenerator(Host, PluginManagement);

        protected override void Dispose(bool disposing)
        {
            // The host's plugins are stopped only on the first disposing call. base.Dispose runs
            // either way.
            if (disposing && !IsDisposed)
            {
                Host.PluginManager.StopPlugins();
            }
            base.Dispose(disposing);
        }
    }
}
