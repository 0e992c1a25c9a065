using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Host;
using Torritix.UnifiedAgent.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Torritix.UnifyingAgent;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    /// <summary>
    /// A sub-agent as a host runs it: the host stand-in (<see cref="Host"/>) holds this
    /// RemoteClientBase subclass as its IRemotePluginManager plugin, and <see cref="Start"/>
    /// connects it to the unifying agent on the given pipes. RemoteClientBase is not an
    /// IFrameworkPlugin, so the host does not start it: the test does.
    /// </summary>
    public sealed class TestAgent : RemoteClientBase<IFrameworkPlugin>
    {
        private int _Registrations;

        public TestAgent(string elevatedPipeName, string unelevatedPipeName, bool elevated = true, string name = "TestAgent")
        {
            Config = new UnifiedAgentConfig { ConnectionTimeout = 2000, WaitTimeForDynamicPluginStart = 10 };
            JsonSettings = new UnifiedAgentJsonSettings { PublishingAllowList = new List<Guid>() };
            Host = new Agent(Path.GetTempPath(), $@"SOFTWARE\Tests\{Guid.NewGuid():N}", Config);
            Logger = Log;
            UnifiedAgentConfig = Config;
            PluginManager = Host.PluginManager;
            UnifiedAgentSettings = new UnifiedAgentSettings
            {
                ElevatedPipeName = elevatedPipeName,
                UnelevatedPipeName = unelevatedPipeName,
                CertificateStoreName = "TestAgentStore",
                DTHRegistryPath = Host.RegPathAppProduct
            };
            AgentDeets = new AgentDeets
            {
                Id = Guid.NewGuid(),
                Name = name,
                PeerPipeName = "peer-" + Guid.NewGuid().ToString("N"),
                Elevated = elevated,
                SessionId = 1,
                RPMVersion = "1.2"
            };
            ApplicationSettings = new ApplicationSettings(JsonSettings, new LogSettings());
            Host.PluginManager.AddPlugin(this);
            RpcSystemAvailableEvent += (sender, e) => Interlocked.Increment(ref _Registrations);
        }

        /// <summary>
        /// How many times RpcSystemAvailableEvent was raised. It comes after PluginPublisher&lt;T&gt;
        /// has looked at the host's plugins, so waiting on it settles a registration.
        /// </summary>
        public int Registrations => Volatile.Read(ref _Registrations);

        public TestLog Log { get; } = new TestLog();

        public Agent Host { get; }

        public UnifiedAgentConfig Config { get; }

        /// <summary>
        /// The settings file section: its PublishingAllowList allows publishing too.
        /// </summary>
        public UnifiedAgentJsonSettings JsonSettings { get; }

        public AgentDeets Deets => AgentDeets;

        /// <summary>
        /// The management client; null before Start.
        /// </summary>
        public IPluginManagement Management => PluginManagement;

        public new void Start() => base.Start();

        /// <summary>
        /// Hands plugins to the host and starts them, as a host does after loading them.
        /// </summary>
        public void StartPlugins(params object[] plugins)
        {
            foreach (var plugin in plugins)
            {
                Host.PluginManager.AddPlugin(plugin);
            }
            Host.PluginManager.StartPlugins();
        }

        /// <summary>
        /// Registers <paramref name="pluginId"/> for this agent in the registry, as an RPM
        /// registration does, with this test assembly as its publishing assembly.
        /// </summary>
        public void AddRpmRegistration(Guid pluginId)
        {
            ((RegistryWrapper)RegistryWrapper.LocalMachine).SetValue(
                $@"{Host.RegPathAppProduct}\RPMRegistration\{AgentDeets.Id:B}\PublishingAssemblies",
                pluginId.ToString("B"), typeof(TestAgent).Assembly.Location);
        }

        /// <summary>
        /// The dynamic plugin resolver Start registered with the host; null before Start.
        /// </summary>
        public DynamicPluginGenerator Generator { get; private set; }

        protected override DynamicPluginGenerator CreateDynamicPluginGenerator() =>
            Generator = new DynamicPluginGenerator(Host, PluginManagement);

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                Host.PluginManager.StopPlugins();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A unifying agent stand-in on pipes of its own (started), and the agents a test adds to it,
    /// all disposed with the bench.
    /// </summary>
    public class AgentBench : IDisposable
    {
        private readonly List<TestAgent> _Agents = new List<TestAgent>();

        public AgentBench()
        {
            Server = new UnifyingAgentServer(ElevatedPipeName, UnelevatedPipeName, ServerLog);
            Server.Start();
        }

        public string ElevatedPipeName { get; } = "ua-" + Guid.NewGuid().ToString("N");

        public string UnelevatedPipeName { get; } = "ua-" + Guid.NewGuid().ToString("N");

        public TestLog ServerLog { get; } = new TestLog();

        public UnifyingAgentServer Server { get; }

        /// <summary>
        /// A new agent on the bench's pipes; <paramref name="start"/> starts it and waits until it
        /// has registered.
        /// </summary>
        public TestAgent AddAgent(bool start = true, bool elevated = true, string name = "TestAgent")
        {
            var agent = new TestAgent(ElevatedPipeName, UnelevatedPipeName, elevated, name);
            _Agents.Add(agent);
            if (start)
            {
                agent.Start();
                WaitFor(() => agent.Registrations > 0, $"{name} to register");
            }
            return agent;
        }

        /// <summary>
        /// The server's session of the agent, null while it is not registered.
        /// </summary>
        public SubAgentSession SessionOf(TestAgent agent) =>
            Server.Sessions.FirstOrDefault(s => s.AgentDeets?.Id == agent.Deets.Id);

        /// <summary>
        /// Waits until <paramref name="condition"/> holds; fails the test after the timeout.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 15)
        {
            if (!SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds)))
            {
                throw new TimeoutException($"Waited {seconds} s for {what}.");
            }
        }

        public void Dispose()
        {
            _Agents.ForEach(a => a.Dispose());
            Server.Dispose();
        }
    }
}
